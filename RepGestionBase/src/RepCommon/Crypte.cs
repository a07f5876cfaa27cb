using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RepCommon
{
    /// <summary>
    /// Signature NF525 : une paire de clés ECDSA (P-256) propre au poste, créée une fois dans le dossier des données
    /// (fichier signature-nf525.pem) puis relue à chaque démarrage. Une signature est le texte base64 d'une signature
    /// ECDSA d'une empreinte SHA-256 : une seule ligne, sans virgule, tabulation ni apostrophe.
    /// </summary>
    public static class Crypte
    {
        public const string NomFichierCle = "signature-nf525.pem";

        private static readonly object _Verrou = new object();
        private static string _Dossier;
        private static ECDsa _Cle;

        /// <summary>
        /// Dossier des données du poste : la clé y est lue, ou créée si elle n'existe pas encore.
        /// </summary>
        public static void Configurer(string Dossier)
        {
            lock (_Verrou)
            {
                if (_Cle != null && _Dossier == Dossier)
                    return;
                string fichier = Path.Combine(Dossier, NomFichierCle);
                ECDsa cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                if (File.Exists(fichier))
                    cle.ImportFromPem(File.ReadAllText(fichier));
                else
                {
                    Directory.CreateDirectory(Dossier);
                    using (StreamWriter w = new StreamWriter(new FileStream(fichier, FileMode.CreateNew, FileAccess.Write)))
                        w.Write(cle.ExportPkcs8PrivateKeyPem());
                }
                _Cle?.Dispose();
                _Cle = cle;
                _Dossier = Dossier;
            }
        }

        /// <summary>Empreinte SHA-256 du texte en UTF-8.</summary>
        internal static byte[] Empreinte(string Texte)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(Texte ?? ""));
        }

        /// <summary>Signe une empreinte SHA-256.</summary>
        public static string SignerHash(byte[] Hash)
        {
            lock (_Verrou)
            {
                if (_Cle == null)
                    throw new InvalidOperationException("Clé de signature NF525 absente : dossier des données non configuré");
                return Convert.ToBase64String(_Cle.SignHash(Hash));
            }
        }

        /// <summary>Vrai si la signature est celle de l'empreinte par la clé du poste.</summary>
        public static bool VerifierHash(byte[] Hash, string Signature)
        {
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(Signature ?? "");
            }
            catch (FormatException)
            {
                return false;
            }
            lock (_Verrou)
            {
                if (_Cle == null)
                    throw new InvalidOperationException("Clé de signature NF525 absente : dossier des données non configuré");
                return _Cle.VerifyHash(Hash, signature);
            }
        }

        /// <summary>Vrai si la signature est celle du texte (son empreinte SHA-256).</summary>
        public static bool Verifier(string Donnees, string Signature)
        {
            return VerifierHash(Empreinte(Donnees), Signature);
        }

        /// <summary>
        /// Code clé imprimé sur un ticket : les 3e, 7e, 13e et 19e caractères de sa signature (ceux qui existent).
        /// </summary>
        public static string CodeCleDebit(string Signature)
        {
            StringBuilder code = new StringBuilder();
            foreach (int position in new[] { 3, 7, 13, 19 })
                if (Signature != null && Signature.Length >= position)
                    code.Append(Signature[position - 1]);
            return code.ToString();
        }
    }
}
