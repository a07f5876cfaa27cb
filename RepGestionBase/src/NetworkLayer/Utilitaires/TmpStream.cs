using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Flux de travail lisible, inscriptible et positionnable : en mémoire jusqu'au seuil donné, puis dans un fichier
    /// temporaire effacé à sa fermeture. Les membres de transmission sont ceux de NonClosingStream ; sa fermeture, elle, ferme le flux de travail.
    /// </summary>
    public class TmpStream : NonClosingStream
    {
        private readonly long _Seuil;

        private TmpStream(long Seuil)
            : base(new MemoryStream())
        {
            _Seuil = Seuil;
        }

        public static Stream CreateWith(long Seuil)
        {
            return new TmpStream(Seuil);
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
