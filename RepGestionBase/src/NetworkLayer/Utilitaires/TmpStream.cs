using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Flux de travail lisible, inscriptible et positionnable : en mémoire jusqu'au seuil donné, puis dans un fichier
    /// temporaire effacé à sa fermeture.
    /// </summary>
    public class TmpStream : Stream
    {
        private readonly long _Seuil;
        private Stream _Flux = new MemoryStream();

        private TmpStream(long Seuil)
        {
            _Seuil = Seuil;
        }

        public static Stream CreateWith(long Seuil)
        {
            return new TmpStream(Seuil);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return true; } }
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
            if (_Flux is MemoryStream && _Flux.Position + count > _Seuil)
            {
                // Passage sur disque : le contenu déjà écrit est recopié, la position gardée.
                long position = _Flux.Position;
                FileStream fichier = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
                _Flux.Position = 0;
                _Flux.CopyTo(fichier);
                fichier.Position = position;
                _Flux.Dispose();
                _Flux = fichier;
            }
            _Flux.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Flux.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
