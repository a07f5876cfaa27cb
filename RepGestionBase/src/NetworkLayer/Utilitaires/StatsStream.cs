/*
 * Counts the bytes written through it and passes them on to the wrapped stream. Write forwards the
 * data and then adds its count, and Length and Position both report that count. Reading, seeking
 * and resizing throw NotSupportedException. Disposing it also disposes the wrapped stream.
 */
using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Flux d'écriture qui compte les octets écrits (avant le flux enveloppé, une compression par exemple) ; sa
    /// fermeture ferme le flux enveloppé. Le compte reste lisible après la fermeture.
    /// </summary>
    public class StatsStream : Stream
    {
        private readonly Stream _Flux;
        private long _Ecrits;

        public StatsStream(Stream Flux)
        {
            _Flux = Flux;
        }

        /// <summary>Octets écrits.</summary>
        public long Written { get { return _Ecrits; } }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>
        /// Length and Position both report the running count: writes of 10 and then 5 bytes give 15
        /// for each.
        /// </summary>
        public override long Length { get { return _Ecrits; } }

        public override long Position
        {
            get { return _Ecrits; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            _Flux.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _Flux.Write(buffer, offset, count);
            // The count is added only after the wrapped Write returns, so a write that throws is
            // not counted.
            _Ecrits += count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unlike NonClosingStream, closing this stream also closes the wrapped one.
                _Flux.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
