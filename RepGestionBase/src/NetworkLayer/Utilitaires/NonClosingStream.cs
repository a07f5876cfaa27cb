using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Flux qui transmet tout au flux enveloppé, sauf sa fermeture (Dispose et Close ne touchent pas le flux enveloppé) : fermer un StreamWriter posé dessus
    /// laisse le flux enveloppé ouvert (une entrée de zip, un flux de hachage).
    /// </summary>
    public class NonClosingStream : Stream
    {
        /// <summary>Flux enveloppé ; TmpStream, qui reprend ces membres, le remplace en passant sur disque.</summary>
        protected Stream _Flux;

        public NonClosingStream(Stream Flux)
        {
            _Flux = Flux;
        }

        public override bool CanRead { get { return _Flux.CanRead; } }
        public override bool CanSeek { get { return _Flux.CanSeek; } }
        public override bool CanWrite { get { return _Flux.CanWrite; } }
        public override long Length { get { return _Flux.Length; } }

        public override long Position
        {
            get { return _Flux.Position; }
            set { _Flux.Position = value; }
        }

        public override void Flush()
        {
            _Flux.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _Flux.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _Flux.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _Flux.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _Flux.Write(buffer, offset, count);
        }
    }
}
