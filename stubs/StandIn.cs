using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// What every stand-in shares: an HttpListener on 127.0.0.1:port served by one background thread, each request
    /// handed to Traiter, and the journal where calls are written.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly Thread _Thread;

        public string Adresse { get; private set; }
        /// <summary>Where each call is written, if set.</summary>
        public TextWriter Journal { get; set; }

        protected StandIn(int Port, string Nom)
        {
            Adresse = string.Format("http://127.0.0.1:{0}/", Port);
            _Listener.Prefixes.Add(Adresse);
            _Listener.Start();
            _Thread = new Thread(Ecouter) { IsBackground = true, Name = Nom };
            _Thread.Start();
        }

        private void Ecouter()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext contexte;
                try
                {
                    contexte = _Listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                Traiter(contexte);
            }
        }

        protected abstract void Traiter(HttpListenerContext Contexte);

        /// <summary>Sends the reply text (JSON unless it is an XML document) with its status, and closes the response.</summary>
        protected static void Envoyer(HttpListenerContext Contexte, int Statut, string Reponse)
        {
            byte[] octets = Encoding.UTF8.GetBytes(Reponse);
            Contexte.Response.StatusCode = Statut;
            Contexte.Response.ContentType = Reponse.StartsWith("<?xml") ? "text/xml; charset=utf-8" : "application/json; charset=utf-8";
            Contexte.Response.ContentLength64 = octets.Length;
            Contexte.Response.OutputStream.Write(octets, 0, octets.Length);
            Contexte.Response.Close();
        }

        public void Dispose()
        {
            _Listener.Close();
            _Thread.Join(2000);
        }
    }
}
