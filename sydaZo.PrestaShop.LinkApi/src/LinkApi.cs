/*
 * Keeps a PrestaShop shop and the local retail database in step through an HTTP module on the
 * shop. The constructor probes the module and reads its settings. Sync first pulls customer and
 * order changes from the shop and imports them as members and sales. It then writes catalogue,
 * stock, promotion, customer and voucher data into one XML document and uploads it. Each exported
 * section selects only rows changed since a per-element checkpoint, kept as JSON in the site row.
 * The checkpoints are saved only after the upload returns, so a failed run sends the same rows
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using PlugIns;
using RepCommon;
using RepGestionBase;
using RepMetier;
using ralrifen_Clients;
using ralrifen_GestionStock.QueVeuxTu;
using evroBex;
using System.Globalization;
using TemplateObjet;
using TemplateObjet.API;
using RepGestionBase.Replication;
using RepGestionSQL;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Threading;

namespace sydaZo.PrestaShop.LinkApi
{
    /// <summary>
    /// Client for one configured shop site. Building it makes network calls and throws if the
    /// module is absent. Instance state persists across Sync calls on the same object: the upload
    /// limit, the tax-rate cache, the checkpoints, the cached HttpClient and the traffic
    /// statistics.
    /// </summary>
    public class LinkApi
    {
        /// <summary>
        /// Batch size for the model, critmod and photo queues. Each batch becomes one IN (...) list
        /// in a single query.
        /// </summary>
        private const int QueueIterationCount = 1000;

        /// <summary>
        /// Holds the version endpoint URL while Init probes and follows redirects. Afterwards it
        /// holds the controller prefix to which endpoint names such as api_info or
        /// api_pullchanges&amp;since=... are appended.
        /// </summary>
        private string _ModuleURL = "";

        /// <summary>
        /// Tax rate per tax group number, used as a fraction: prices are divided by 1 + rate, and
        /// the percent sent to the shop is rate × 100. Filled once by LoadTauxTVA and read through
        /// GetTauxTVA.
        /// </summary>
        private Dictionary<string, decimal> _TauxTaxes;

        /// <summary>
        /// Site settings read throughout: site and store numbers, URL, API key, sync options, and
        /// the mappings used by the imports.
        /// </summary>
        internal readonly PrestaShopWebSiteConfiguration Configuration;

        /// <summary>
        /// Set only when the module answered its version endpoint with api_enabled and a version
        /// string. Init throws otherwise, so every other method may assume it is non-null.
        /// </summary>
        private LinkApiVersion _PolarisLinkVersion;

        /// <summary>
        /// Result of api_info, read once at construction. Its resync value steers Sync, and
        /// accept_photos decides whether photo fields are exported.
        /// </summary>
        private LinkApiInformation _Informations;
        /// <summary>
        /// Traffic counters for the life of the instance. Received counts characters of response
        /// bodies. Sent counts stream lengths and is added again on each retry.
        /// </summary>
        private long _StatsReceive;
        private long _StatsSent;

        // heure serveur de la dernière réponse ; null s'il n'y a pas eu d'appel
        private DateTime? _ServerTime;

        /// <summary>
        /// Upload size in bytes above which an api_enqueueJob payload is split into parts; it is
        /// also the part size. Init can only lower it, to the module's max_upload.
        /// </summary>
        private int _LinkApiMaxUploadSize = 4000000;

        /// <summary>
        /// Authenticated client created on first use by GetHttpClient and reused for every
        /// SendToAPI call.
        /// </summary>
        private HttpClient _HttpClient;
        /// <summary>
        /// Checkpoint per exported element name, loaded from the site row by LoadSyncInfos. Null
        /// until the first load.
        /// </summary>
        private Dictionary<string, SyncInfo> _SyncInfos;
        /// <summary>
        /// JSON text last loaded or saved. SaveSyncInfos compares a fresh serialisation with it and
        /// writes only when something changed.
        /// </summary>
        private string _SyncInfosStr;

        public LinkApiInformation Informations { get { return _Informations; } }

        public long StatsReceive { get { return _StatsReceive; } }
        public long StatsSent { get { return _StatsSent; } }

        /// <summary>
        /// Stores the configuration first because Init reads its URL and API key. Then it probes
        /// the shop; any failure propagates out of the constructor.
        /// </summary>
        public LinkApi(ContexteMetier ctx, PrestaShopWebSiteConfiguration configuration)
        {
            Configuration = configuration;
            Init(ctx);
        }

        /// <summary>
        /// Finds the module by calling its version endpoint without credentials, following
        /// redirects by hand. It keeps the final host as the base for all later calls, then reads
        /// api_info with credentials. Throws on more than 10 redirects, on an answer other than
        /// 200, a redirect or 404, and when no usable version was obtained.
        /// </summary>
        private void Init(ContexteMetier ctx)
        {
            try
            {
                using (ctx.Logs.Do("Interrogation version PrestaShop LinkAPI"))
                {
                    // Token from the progress tracker, passed to the probe and to the body read so
                    // the user can cancel them.
                    CancellationToken cancelToken = ctx.ProgressTraitment.CreateCancelToken();
                    // Every module endpoint is this controller query string followed by a name,
                    // for example ...controller=api_version.
                    string controllerURL = "index.php?fc=module&module=polarislink&controller=";
                    string versionURL = controllerURL + "api_version";

                    string baseURL = Configuration._SpecificConfig.URL;
                    // Normalises the configured URL to the site root with exactly one trailing
                    // slash. A trailing slash is dropped first. A trailing /api then loses its
                    // last three characters, which leaves the slash. A slash is added if none
                    // remains. So a root URL and a webservice URL ending in /api or /api/ give the
                    // same base.
                    if (baseURL.EndsWith("/")) baseURL = baseURL.Substring(0, baseURL.Length - 1);
                    if (baseURL.EndsWith("/api")) baseURL = baseURL.Substring(0, baseURL.Length - 3);
                    if (!baseURL.EndsWith("/")) baseURL += "/";

                    _ModuleURL = baseURL + versionURL;

                    // Each pass of the loop uses one of the 10 allowed attempts, including passes
                    // that continue after a redirect or a null response.
                    int maxRedirects = 10;
                    bool done = false;
                    while (!done)
                    {
                        if (maxRedirects-- <= 0)
                        {
                            throw new Exception("Trop de redirections dans l'appel PrestaShop par le serveur");
                        }

                        using HttpClient versionClient = CreateHttpClient(false, false);
                        // Uses a fresh client per attempt, without credentials and with automatic
                        // redirects off, so 3xx answers reach this loop and their target can be
                        // recorded. ResponseHeadersRead returns once the headers arrive; the body
                        // is read only for a 200.
                        Task<HttpResponseMessage> task = versionClient.GetAsync(_ModuleURL, HttpCompletionOption.ResponseHeadersRead, cancelToken);
                        task.Wait();
                        using (HttpResponseMessage response = task.Result)
                        {
                            // A null response just loops again, using up one of the redirect
                            // attempts.
                            if (response == null) continue;

                            // HttpStatusCode.Moved and MovedPermanently are the same 301 value, so
                            // this test matches 301, 302 and 307.
                            if (response.StatusCode == HttpStatusCode.MovedPermanently ||
                                response.StatusCode == HttpStatusCode.Found ||
                                response.StatusCode == HttpStatusCode.TemporaryRedirect ||
                                response.StatusCode == HttpStatusCode.Moved)
                            {
                                // If several Location headers are present, the last one wins. The
                                // target is used as given and must be an absolute URL, because the
                                // client has no base address.
                                foreach (var location in response.Headers.GetValues("Location"))
                                {
                                    _ModuleURL = location;
                                }
                                continue;
                            }

                            // Any non-redirect answer ends the loop. Only a 200 can set the
                            // version. A 404 ends quietly and leads to the 'module not found'
                            // exception below.
                            done = true;
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                Task<string> readTask = response.Content.ReadAsStringAsync();
                                // Waiting with the cancel token makes a cancelled read throw
                                // OperationCanceledException.
                                readTask.Wait(cancelToken);
                                LinkApiVersion version = null;
                                // A body that is not valid version JSON only logs a warning. The
                                // version stays null and the 'module not found' exception below is
                                // raised.
                                try
                                {
                                    version = SerializableJSON<LinkApiVersion>.LoadFromJSON(readTask.Result);
                                }
                                catch (Exception ex)
                                {
                                    ctx.Logs.Warning(ex, "impossible d'obtenir des informations cohérentes de la passerelle, passage en mode legacy...");
                                    version = null;
                                }

                                // The module must report api_enabled and a version string.
                                // api_version turns that string into a System.Version.
                                if (version != null && version.api_enabled && version.api_version != null)
                                {
                                    _PolarisLinkVersion = version;
                                    // Keeps the smaller of the local 4,000,000-byte default and
                                    // the server's max_upload. A server limit of 2,000,000 gives
                                    // 2,000,000-byte parts; a limit of 8,000,000 leaves the
                                    // default.
                                    if (_LinkApiMaxUploadSize > _PolarisLinkVersion.max_upload)
                                    {
                                        _LinkApiMaxUploadSize = _PolarisLinkVersion.max_upload;
                                    }
                                }
                            }
                            else if (response.StatusCode != HttpStatusCode.NotFound)
                            {
                                throw new LException("le serveur a renvoyé un code d'erreur {0} inattendu", response.StatusCode);
                            }
                        }
                    }

                    // Turns the final, possibly redirected, version URL back into the controller
                    // prefix by removing the api_version name. Later calls append names to it
                    // directly, so they go to the redirected host.
                    _ModuleURL = _ModuleURL.Replace(versionURL, controllerURL);

                    if (_PolarisLinkVersion != null)
                    {
                        // The log mentions SSL when the final scheme is https.
                        ctx.Logs.Info("PolarisLinkAPI version {0}{1}", _PolarisLinkVersion.version, new Uri(_ModuleURL).Scheme.ToLower() == "https" ? " (SSL)" : "");
                    }
                    else
                    {
                        throw new LException("Le module PrestashopPolarisLink n'a pas été trouvé sur votre distribution de Prestashop");
                    }
                }

                // First authenticated call. It goes through SendToAPI and its retry rules.
                _Informations = SerializableJSON<LinkApiInformation>.LoadFromJSON(SendToAPI(ctx, "api_info"));
            }
            catch
            {
                // Every failure, including the module checks above, passes through CancelCheck
                // before the original exception is rethrown unchanged.
                ctx.ProgressTraitment.CancelCheck();
                throw;
            }
        }

        /// <summary>
        /// Builds a client with its own handler. With credentials, the handler answers
        /// authentication challenges with user linkapi and the site API key. autoRedirect decides
        /// whether 3xx answers are followed automatically. The User-Agent carries the product name
        /// and version.
        /// </summary>
        private HttpClient CreateHttpClient(bool useCredential = true, bool autoRedirect = true)
        {
            var handler = new HttpClientHandler();
            if (useCredential)
            {
                handler.Credentials = new NetworkCredential("linkapi", Configuration._SpecificConfig.APIKey);
            }
            handler.AllowAutoRedirect = autoRedirect;

            var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("User-Agent", LoadPack.ProductName + " " + LoadPack.ProductVersion.ToString());
            return client;
        }

        /// <summary>
        /// Lazy cache. The first call creates an authenticated, auto-redirecting client and stores
        /// it; later calls return that same instance.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            var client = _HttpClient;
            if (client == null)
            {
                client = CreateHttpClient(true, true);
                _HttpClient = client;
            }
            return client;
        }

        /// <summary>
        /// Debug mode only: logs the status code and an excerpt of an HttpWebResponse body; other
        /// WebResponse types are ignored. It reads at most about 1,000,000 characters, line by
        /// line. It keeps the text after the opening body tag, restarting the buffer at each one,
        /// and stops at the closing tag. The logged text is cut to 10,000 characters.
        /// </summary>
        private void DebugResponse(ULog log, WebResponse response)
        {
            if (log.DebugMode)
            {
                var httpResponse = response as HttpWebResponse;
                if (httpResponse != null)
                {
                    var body = new StringBuilder();
                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        while (!reader.EndOfStream && body.Length < 1000000)
                        {
                            string line = reader.ReadLine();
                            if (line.Contains("<body"))
                            {
                                body.Clear();
                                // On a line holding <body, everything up to the end of the tag is
                                // dropped. If no > follows on that line, nothing from it is kept.
                                int pos = line.IndexOf("<body");
                                pos = line.IndexOf(">", pos);
                                if (pos > 0)
                                {
                                    body.Append(line.Substring(pos + 1));
                                }
                            }
                            else if (line.Contains("</body>"))
                            {
                                body.Append(line.Substring(0, line.IndexOf("</body>")));
                                break;
                            }
                            else
                            {
                                body.AppendLine(line);
                            }
                        }
                    }

                    // The pattern is greedy and . does not match a newline. So on each line,
                    // everything from the first <script to the last </script> becomes one marker;
                    // scripts that span lines are left as they are.
                    string text = new Regex("<script(.*)</script>").Replace(body.ToString(), "**beeep**");
                    log.Debug("Code réponse HTTP : {0}", (int)httpResponse.StatusCode);
                    log.Debug("Corps réponse HTTP : {0}", FormatString.Trunc(text, 10000, '…'));
                }
            }
        }

        /// <summary>
        /// Splits only api_enqueueJob payloads of at least _LinkApiMaxUploadSize bytes; anything
        /// else goes straight to SendToAPI. Each part is sent with partial=1, the job id returned
        /// by the first part and its byte offset. A final bodyless call with the id and the total
        /// length closes the job. Example with a 4,000,000-byte limit and 9,000,000 bytes: parts of
        /// 4M, 4M and 1M at startAt 0, 4,000,000 and 8,000,000, then a closing call with
        /// startAt=9,000,000.
        /// </summary>
        private string SendPartsToApi(ContexteMetier ctx, string webServiceName, Stream processStream = null, string contentType = null, int nbTries = 5)
        {
            if (webServiceName != "api_enqueueJob" || processStream.Length < _LinkApiMaxUploadSize)
            {
                return SendToAPI(ctx, webServiceName, processStream, contentType, nbTries);
            }

            using (ctx.Logs.Do("Envoi vers le serveur ({0:F0}ko)", processStream != null ? processStream.Length / 1024L : 0L))
            {
                // The part count only feeds the progress text: Math.Ceiling(9,000,000 / 4,000,000)
                // = 3.
                int nbParts = Convert.ToInt32(Math.Ceiling((decimal)processStream.Length / _LinkApiMaxUploadSize));
                var buffer = new byte[_LinkApiMaxUploadSize];
                int startAt = 0;
                string jobId = "";
                int part = 0;

                // Rewinds, because Execute leaves the position at the end after writing.
                processStream.Seek(0L, SeekOrigin.Begin);
                while (processStream.Position < processStream.Length)
                {
                    ctx.Logs.DoStep("Partie {0}/{1}", ++part, nbParts);
                    int read = processStream.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;

                    using (var partStream = new MemoryStream())
                    {
                        // Each part is copied into its own stream because SendToAPI rewinds and
                        // sends the whole stream it is given.
                        partStream.Write(buffer, 0, read);
                        string result = SendToAPI(ctx, webServiceName + String.Format("&partial=1&id={0}&startAt={1}", jobId, startAt), partStream, contentType, nbTries);
                        // The first part goes out with an empty id. The server's answer supplies
                        // the id used for every later part and for the closing call.
                        if (startAt == 0)
                        {
                            jobId = SerializableJSON<LinkAPIEnqueueResult>.LoadFromJSON(result).id;
                        }
                        startAt += read;
                    }
                }

                // The text returned is the server's answer to the closing call, which Execute
                // parses as an enqueue result.
                return SendToAPI(ctx, webServiceName + String.Format("&id={0}&startAt={1}", jobId, startAt), null, contentType, nbTries);
            }
        }

        /// <summary>
        /// Performs one module call with the shared authenticated client: a PUT of the stream when
        /// one is given, otherwise a GET. It makes at most nbTries attempts. It retries after a
        /// one-second cancellable pause only on an I/O failure, or on a task failure wrapping an
        /// I/O or HTTP request error. It returns the body text, and records the server Date header
        /// and the traffic counters.
        /// </summary>
        private string SendToAPI(ContexteMetier ctx, string webServiceName, Stream processStream = null, string contentType = null, int nbTries = 5)
        {
            HttpClient client = GetHttpClient();
            int tries = 0;
            // The loop bound allows nbTries + 1 passes, but the catch below throws on the
            // nbTries-th failure. So at most nbTries attempts run: with the default 5, the fifth
            // I/O failure throws.
            while (tries <= nbTries)
            {
                tries++;
                using (ctx.Logs.Do("Envoi vers le serveur ({0:F0}ko - essai n°{1}/{2})", processStream != null ? processStream.Length / 1024L : 0L, tries, nbTries))
                {
                    // Checks for cancellation before each attempt, retries included.
                    ctx.ProgressTraitment.CancelCheck();
                    try
                    {
                        ctx.ProgressTraitment.CreateCancelToken();

                        Task<HttpResponseMessage> task;
                        if (processStream != null)
                        {
                            // Counted on every attempt, so a retried upload adds its length again.
                            _StatsSent += processStream.Length;
                            // Rewinds so that every attempt, a retry included, sends the payload
                            // from its first byte.
                            processStream.Seek(0L, SeekOrigin.Begin);
                            task = client.PutAsync(_ModuleURL + webServiceName, new StreamContent(new NonClosingStream(processStream)), ctx.ProgressTraitment.CreateCancelToken());
                        }
                        else
                        {
                            task = client.GetAsync(_ModuleURL + webServiceName, HttpCompletionOption.ResponseContentRead, ctx.ProgressTraitment.CreateCancelToken());
                        }
                        // Blocks on the async call. A transport failure surfaces as an
                        // AggregateException, whose InnerException is what the retry filter below
                        // tests.
                        task.Wait();

                        // The Date header of any answer that gets this far updates _ServerTime.
                        // ImportChanges uses it when the change list carries no date attribute.
                        if (task.Result.Headers.Date.HasValue)
                        {
                            _ServerTime = task.Result.Headers.Date.Value.DateTime;
                        }

                        Task<string> readTask = task.Result.Content.ReadAsStringAsync();
                        readTask.Wait();
                        _StatsReceive += readTask.Result.Length;

                        // A JSON object starting with an error key counts as an error reply only
                        // when its code is non-zero. A zero code goes on to the shape check and
                        // can be returned.
                        if (readTask.Result.StartsWith("{\"error\":"))
                        {
                            var apiError = SerializableJSON<LinkApiError>.LoadFromJSON(readTask.Result);
                            if (apiError.error != 0)
                            {
                                // Raising tries past nbTries marks the failure as final. The
                                // LException matches none of the retry conditions, so the general
                                // catch below rethrows it at once.
                                tries = nbTries + 1;
                                throw new LException("Le serveur a renvoyé une erreur : {0} - {1}", apiError.error, apiError.msg);
                            }
                        }

                        // Valid answers start as a JSON array, a JSON object or an XML document
                        // with a declaration. Anything else, such as an HTML error page, is raised
                        // together with its text.
                        if (!readTask.Result.StartsWith("[") && !readTask.Result.StartsWith("{") && !readTask.Result.StartsWith("<?xml "))
                        {
                            tries = nbTries + 1;
                            throw new LException("Le serveur a renvoyé une erreur inconnue : {0}", readTask.Result);
                        }

                        // Because it runs after the body checks, a non-2xx answer that carries an
                        // error JSON reports the module's message rather than the status. This
                        // call throws HttpRequestException directly, with no inner exception of
                        // the tested kinds, so it is never retried.
                        task.Result.EnsureSuccessStatusCode();
                        return readTask.Result;
                    }
                    catch (Exception ex) when (ex is IOException || ex.InnerException is IOException || ex.InnerException is HttpRequestException)
                    {
                        // Reached for a bare IOException, or for an exception (such as the
                        // AggregateException from Wait) whose direct inner exception is an
                        // IOException or HttpRequestException. Cancellation and server-reported
                        // errors do not match and go to the next catch.
                        ctx.ProgressTraitment.CancelCheck();
                        // With nbTries 5, failures 1 to 4 log a warning and wait one second; the
                        // fifth wraps the last error in an LException.
                        if (tries < nbTries)
                        {
                            ctx.Logs.Warning(ex, "erreur lors de l'envoi des informations au serveur, réessai");
                            ctx.ProgressTraitment.CancelableSleep(1000);
                        }
                        else
                        {
                            throw new LException("trop d'erreur lors de l'envoi des informations au serveur", ex);
                        }
                        continue;
                    }
                    catch
                    {
                        // Anything else is rethrown unchanged after a cancellation check, without
                        // a retry.
                        ctx.ProgressTraitment.CancelCheck();
                        throw;
                    }
                }
            }
            // Reached only when nbTries is negative; otherwise every pass returns or throws.
            return null;
        }

        /// <summary>
        /// Replaces the in-memory checkpoints with those stored as a JSON array in the checkpoint
        /// column of the site row. Any unsaved change to _SyncInfos is therefore dropped. When the
        /// array names an element twice, the later entry wins. The raw JSON is kept for the change
        /// test in SaveSyncInfos.
        /// </summary>
        private void LoadSyncInfos(ContexteMetier ctx)
        {
            _SyncInfos = new Dictionary<string, SyncInfo>();
            string json = "";
            ctx.SQLReader(string.Format("SELECT checkpoint FROM si_site WHERE no_si_site = {0}", Configuration.NoSite),
                          row => { json = row.DataReader.GetString(0); });

            var infos = SerializableJSON<SyncInfo[]>.LoadFromJSON(json);
            if (infos != null)
            {
                foreach (var info in infos)
                {
                    if (!_SyncInfos.ContainsKey(info.Elt))
                    {
                        _SyncInfos.Add(info.Elt, info);
                    }
                    else
                    {
                        _SyncInfos[info.Elt] = info;
                    }
                }
            }
            _SyncInfosStr = json;
        }

        /// <summary>
        /// Returns the live checkpoint object, so Syncer.Commit and Reset change the dictionary
        /// entry directly. An unknown element is created at the early timestamp Reset also uses,
        /// and added. Its first export therefore selects every row, and it is saved with the
        /// others. Requires _SyncInfos to be loaded first.
        /// </summary>
        public SyncInfo GetSyncInfo(string element)
        {
            if (_SyncInfos.ContainsKey(element))
            {
                return _SyncInfos[element];
            }
            var info = new SyncInfo();
            info.Elt = element;
            info.LM = "2000-01-01 00:00:00";
            _SyncInfos.Add(info.Elt, info);
            return info;
        }

        /// <summary>
        /// Serialises every checkpoint and queues an update of the site row's checkpoint column
        /// through the replication service. It does so only when the JSON differs from what was
        /// last loaded or saved, and does nothing before the first load.
        /// </summary>
        internal void SaveSyncInfos(ContexteMetier ctx)
        {
            if (_SyncInfos == null) return;

            string json = SerializableJSON<IEnumerable<SyncInfo>>.ToJSON(_SyncInfos.Values);
            if (json != _SyncInfosStr)
            {
                var instruction = new InstructionUpdate("si_site", new Field[] { new Field("checkpoint", json) }, Configuration.NoSite.ToString());
                instruction.DNRAM = true;
                ctx.SendToReplicateur(instruction, Constantes.RepPriorities.Normal, Constantes.JobTypes.Standard, null, false);
                // Recorded at once, so a second call with no new change sends nothing.
                _SyncInfosStr = json;
            }
        }

        /// <summary>
        /// Drops the named checkpoints, loading them first if needed, and saves at once. The next
        /// GetSyncInfo recreates each dropped element at the early timestamp, which gives a full
        /// export of it.
        /// </summary>
        private void SetResyncElements(ContexteMetier ctx, params string[] elements)
        {
            if (_SyncInfos == null)
            {
                LoadSyncInfos(ctx);
            }
            foreach (var element in elements)
            {
                if (_SyncInfos.ContainsKey(element))
                {
                    _SyncInfos.Remove(element);
                }
            }
            SaveSyncInfos(ctx);
        }

        /// <summary>
        /// Runs one export. It loads the checkpoints and lets the callback write sections inside an
        /// &lt;import&gt; root, optionally gzip-compressed. It then uploads the referenced photos,
        /// and finally uploads the document or, when it is empty, only asks the server to run.
        /// Checkpoints that Syncer.Commit advanced during the callback are saved only after the
        /// upload returns. If the upload throws, the next run exports the same rows again.
        /// </summary>
        private void Execute(ContexteMetier ctx, string infoStr, ExecuteOnStreamDelegate callback)
        {
            using (ctx.Logs.Do(infoStr))
            {
                // Compression follows the module's support_zip flag, both for the document and for
                // large photo lists.
                bool useZip = _PolarisLinkVersion.support_zip;
                bool hasData = false;
                // Reloads the checkpoints so the Prepare methods start from the stored values.
                LoadSyncInfos(ctx);

                Stream stream;
                // In debug mode the payload goes to a named temporary file that is logged and
                // opened with read sharing. Otherwise it goes to a temporary stream from
                // TmpStream.CreateWith, given the upload limit.
                if (ctx.Logs.DebugMode)
                {
                    string tempFile = ctx.GetTempFilename();
                    ctx.Logs.Debug("Fichier transmis à Prestashop : {0}", tempFile);
                    stream = File.Open(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                }
                else
                {
                    stream = TmpStream.CreateWith(_LinkApiMaxUploadSize);
                }

                using (stream)
                {
                    var args = new ExecuteOnStreamArgs();
                    args.ctx = ctx;
                    args.photosManager = new PhotosManager();

                    using (ctx.Logs.Do("Préparation"))
                    {
                        var settings = new XmlWriterSettings();
                        // UTF-8 without a byte-order mark, indented with tabs.
                        settings.Encoding = new UTF8Encoding(false);
                        settings.IndentChars = "\t";
                        settings.Indent = true;
                        settings.CloseOutput = true;

                        // The byte counter sits above the gzip layer, so Written counts
                        // uncompressed XML bytes whether or not compression is on.
                        using (StatsStream statsStream = useZip
                            ? new StatsStream(new GZipStream(new NonClosingStream(stream), CompressionMode.Compress))
                            : new StatsStream(new NonClosingStream(stream)))
                        {
                            using (XmlWriter xmlWriter = XmlWriter.Create(statsStream, settings))
                            {
                                args.xmlOutput = xmlWriter;
                                xmlWriter.WriteStartDocument();
                                xmlWriter.WriteStartElement("import");
                                // Sections are written directly under <import> in the order the
                                // callback emits them. Sync emits catalog, stock with promos, then
                                // customers with vouchers.
                                callback(args);
                                xmlWriter.WriteEndElement();
                            }
                            // The document counts as having data only when more than 55
                            // uncompressed bytes were written. Otherwise no document is uploaded
                            // and api_run is called instead.
                            hasData = statsStream.Written > 55L;
                        }
                        stream.Flush();
                    }

                    // Checks the collected photos in batches of up to 1,000. The local etag of a
                    // photo is its md5 and size joined by a dash. The server answers with the
                    // etags it holds; matching photos count as done, and the rest are read from
                    // the database and uploaded one by one.
                    if (args.photosManager.NbPhotos > 0)
                    {
                        using (ctx.Logs.Do("Envoi des photos"))
                        {
                            var photosQueue = new Queue<ulong>(args.photosManager.Photos);
                            int done = 0;
                            int total = args.photosManager.NbPhotos;
                            while (photosQueue.Count > 0)
                            {
                                var batch = new List<ulong>();
                                while (batch.Count < QueueIterationCount && photosQueue.Count > 0)
                                {
                                    batch.Add(photosQueue.Dequeue());
                                }

                                if (batch.Count > 0)
                                {
                                    var eTags = new Dictionary<ulong, string>();
                                    // Builds the local etag per photo number. A photo missing from
                                    // the table gets no entry and is not uploaded.
                                    ctx.SQLReader(string.Format("SELECT no_photo, CONCAT(md5, '-', size::varchar) FROM photo WHERE no_photo IN ({0})", StringSQL.GenerationIN(batch)),
                                                  row => eTags.Add(Convert.ToUInt64(row.DataReader.GetString(0)), row.DataReader.GetString(1)));

                                    using (var listStream = new MemoryStream())
                                    {
                                        // The list is gzip-compressed only when the module
                                        // supports zip and the batch has more than 100 photos.
                                        bool zipList = useZip && batch.Count > 100;
                                        Stream writeStream;
                                        if (!zipList)
                                        {
                                            writeStream = new NonClosingStream(listStream);
                                        }
                                        else
                                        {
                                            writeStream = new GZipStream(new NonClosingStream(listStream), CompressionMode.Compress);
                                        }
                                        // Disposing the writer flushes the text, and with gzip
                                        // completes the compressed data, before SendToAPI rewinds
                                        // and sends the stream.
                                        using (var writer = new StreamWriter(writeStream))
                                        {
                                            // The text written is the manager's list of every
                                            // collected photo number, comma-separated.
                                            writer.Write(args.photosManager.GetPhotoList());
                                        }

                                        foreach (var photoInfo in SerializableJSON<LinkApiPhotosResponse[]>.LoadFromJSON(SendToAPI(ctx, "api_photoInfo", listStream, zipList ? "application/gzip" : "text/plain")))
                                        {
                                            // A photo counts as already present only when the
                                            // server's etag equals the local one exactly. A
                                            // changed md5 or size triggers a new upload.
                                            if (eTags.ContainsKey(photoInfo.id_polaris) && eTags[photoInfo.id_polaris] == photoInfo.etag)
                                            {
                                                done++;
                                                eTags.Remove(photoInfo.id_polaris);
                                            }
                                        }
                                    }

                                    foreach (var eTag in eTags)
                                    {
                                        // Progress counts every photo of the batch, whether
                                        // skipped above or uploaded here.
                                        done++;
                                        Stream photoData = null;
                                        ctx.Logs.DoStep("chargement {0}/{1} ({2}%)", done, total, total > 0 ? done * 100 / total : 0);
                                        // Photo bytes are stored Base64-encoded in the data
                                        // column; an empty or null value is skipped.
                                        ctx.SQLReader(string.Format("SELECT data FROM photo WHERE no_photo = {0}", eTag.Key),
                                                      row =>
                                                      {
                                                          string data = row.DataReader.GetString(0);
                                                          if (data != null && data != "")
                                                          {
                                                              photoData = new MemoryStream(Convert.FromBase64String(data));
                                                          }
                                                      });
                                        if (photoData != null)
                                        {
                                            ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, total > 0 ? done * 100 / total : 0);
                                            // Sends the decoded bytes with the photo number and
                                            // local etag in the query string.
                                            SendToAPI(ctx, String.Format("api_storePhoto&id={0}&etag={1}", eTag.Key, eTag.Value), photoData);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    using (ctx.Logs.Do("Envoi des données au serveur"))
                    {
                        // Uploads through SendPartsToApi, which splits large documents. The reply
                        // must parse as an enqueue result; otherwise its raw text is reported in
                        // the exception.
                        if (hasData)
                        {
                            string result = SendPartsToApi(ctx, "api_enqueueJob", stream, useZip ? "application/gzip" : "application/xml");
                            try
                            {
                                SerializableJSON<LinkAPIEnqueueResult>.LoadFromJSON(result);
                            }
                            catch
                            {
                                throw new Exception("Le serveur a retourné une erreur non reconnue : " + result);
                            }
                        }
                        else
                        {
                            // With no data, the server is only asked to run its job (api_run).
                            SendToAPI(ctx, "api_run");
                        }
                        SaveSyncInfos(ctx);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a SELECT DISTINCT of one column over the articles published on this site in the
        /// reference store. The quarantine flags of the article and of every linked taxonomy level
        /// must be 0, the site row must have published &gt; 0, the size label must not be '.' or
        /// empty, and pva must be positive. Because the WHERE tests columns of the left-joined
        /// tables, an article lacking any of those rows gives a NULL comparison and is excluded, as
        /// with inner joins. The result is used inside IN (...) and as published flags elsewhere.
        /// </summary>
        private string GetSQLPublishedProducts(string sqlFieldSelect = "critmod.no_critmod", string sqlWhere = null, string leftJoinAdd = null)
        {
            string sql = string.Format(@"SELECT DISTINCT {0} 
                    FROM article 
                    LEFT JOIN critmod ON (critmod.no_critmod = article.no_critmod)
                    LEFT JOIN modele ON (modele.no_modele = critmod.no_modele)
                    LEFT JOIN si_critmod ON (si_critmod.no_critmod = critmod.no_critmod AND si_critmod.no_si_site = {1})
                    LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille)
                    LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)
                    LEFT JOIN famille ON (famille.no_famille = sous_famille.no_famille)
                    LEFT JOIN rayon ON (rayon.no_rayon = famille.no_rayon)
                    LEFT JOIN categorie1 ON (categorie1.no_categorie1 = modele.no_categorie1)
                    LEFT JOIN categorie2 ON (categorie2.no_categorie2 = modele.no_categorie2)
                    LEFT JOIN categorie3 ON (categorie3.no_categorie3 = modele.no_categorie3)
                    LEFT JOIN categorie4 ON (categorie4.no_categorie4 = modele.no_categorie4)
                    LEFT JOIN collection ON (collection.no_collection = critmod.no_collection)
                    LEFT JOIN saison ON (saison.no_saison = critmod.no_saison)
                    LEFT JOIN niveau1 ON (niveau1.no_niveau1 = critmod.no_niveau1)
                    LEFT JOIN niveau2 ON (niveau2.no_niveau2 = critmod.no_niveau2)
                    LEFT JOIN niveau3 ON (niveau3.no_niveau3 = critmod.no_niveau3)
                    LEFT JOIN niveau4 ON (niveau4.no_niveau4 = critmod.no_niveau4)
                    {3}
                    WHERE
                        article.quarantaine = 0 AND critmod.quarantaine = 0 AND modele.quarantaine = 0 AND si_critmod.published > 0 AND
                        libtaille.quarantaine = 0 AND libtaille.libelle <> '.' AND libtaille.libelle <> '' AND
                        article.no_magasin = {2} AND article.pva > 0 AND collection.quarantaine = 0 AND saison.quarantaine = 0 AND 
                        sous_famille.quarantaine = 0 AND famille.quarantaine = 0 AND rayon.quarantaine = 0 AND
                        niveau1.quarantaine = 0 AND niveau2.quarantaine = 0 AND niveau3.quarantaine = 0 AND niveau4.quarantaine = 0 AND
                        categorie1.quarantaine = 0 AND categorie2.quarantaine = 0 AND categorie3.quarantaine = 0 AND categorie4.quarantaine = 0                        
                    ", sqlFieldSelect, Configuration.NoSite, Configuration.NoMagasinRef, leftJoinAdd);
            // An extra condition is appended after the fixed WHERE clause, with AND and in
            // parentheses. A null leftJoinAdd inserts nothing before the WHERE.
            if (sqlWhere != null)
            {
                sql = sql + " AND (" + sqlWhere + ")";
            }
            return sql;
        }

        /// <summary>
        /// Moves the chosen groups' checkpoints back to the early Reset timestamp, so the next
        /// export resends all their rows, then saves. warehouses belongs to both the stock and the
        /// catalog groups. The changes checkpoint used by ImportChanges is not reset here.
        /// </summary>
        public void ResyncAll(ContexteMetier ctx, bool resyncCatalog = true, bool resyncStock = true, bool resyncClient = true)
        {
            LoadSyncInfos(ctx);
            if (resyncStock)
            {
                GetSyncInfo("warehouses").Reset();
                GetSyncInfo("stocks").Reset();
                GetSyncInfo("promos").Reset();
            }
            if (resyncCatalog)
            {
                GetSyncInfo("warehouses").Reset();
                GetSyncInfo("marques").Reset();
                GetSyncInfo("saisons").Reset();
                GetSyncInfo("collections").Reset();
                GetSyncInfo("categorie1").Reset();
                GetSyncInfo("categorie2").Reset();
                GetSyncInfo("categorie3").Reset();
                GetSyncInfo("categorie4").Reset();
                GetSyncInfo("rayons").Reset();
                GetSyncInfo("familles").Reset();
                GetSyncInfo("rfs").Reset();
                GetSyncInfo("produits").Reset();
            }
            if (resyncClient)
            {
                GetSyncInfo("bons").Reset();
                GetSyncInfo("clients").Reset();
                GetSyncInfo("adresses").Reset();
            }
            SaveSyncInfos(ctx);
        }

        /// <summary>
        /// Order matters. A resync requested by the site (api_info resync &gt; 0) resets every
        /// group and is acknowledged with resync_ok=1. A resync requested by the caller follows.
        /// Shop changes are then imported. Only then are the selected sections exported, in one
        /// Execute run.
        /// </summary>
        public void Sync(ContexteMetier ctx, bool resyncAll = false, bool syncCatalog = true, bool syncStock = true, bool syncClient = true, bool importChange = true)
        {
            if (_Informations.resync > 0)
            {
                using (ctx.Logs.DoAndLog("Demande de synchronisation totale provenant du site"))
                {
                    ResyncAll(ctx, true, true, true);
                    SendToAPI(ctx, "api_info&resync_ok=1");
                }
            }

            if (resyncAll)
            {
                using (ctx.Logs.Do("Marquage de la synchronisation totale"))
                {
                    ResyncAll(ctx, syncCatalog, syncStock, syncClient);
                }
            }

            // Import runs when importChange or syncStock is set; the non-short-circuit | on two
            // bools gives the same result as ||.
            if (importChange | syncStock)
            {
                LoadSyncInfos(ctx);
                ImportChanges(ctx);
            }

            Execute(ctx, "Synchronisation", args =>
            {
                // Catalog goes first. Its own stock pass adds its critmods to StockDone, so the
                // later stock section skips them instead of writing them twice.
                if (syncCatalog)
                {
                    PrepareCatalog(args);
                }
                if (syncStock)
                {
                    PrepareStock(args);
                    PreparePromos(args);
                }
                if (syncClient)
                {
                    PrepareClient(args);
                    PrepareBons(args);
                }
            });
        }

        #region Import des données du Web

        /// <summary>
        /// XML form of a &lt;customer&gt; element from api_pullchanges, read by XmlSerializer in
        /// ImportChanges. Import then applies it to the matching member.
        /// </summary>
        [XmlRoot("customer")]
        public class CustomerImport
        {
            public string title = "";
            // sans <optin>, le choix du membre reste le sien
            public int? optin;
            public string firstname;
            public string lastname;
            /// <summary>
            /// Serialised as a wrapper element holding &lt;mail&gt; items. Import treats the first
            /// item as the primary address.
            /// </summary>
            [XmlArrayItem("mail")]
            public string[] mails;
            /// <summary>
            /// Nullable, so a missing &lt;birthday&gt; leaves the member's date untouched.
            /// </summary>
            public DateTime? birthday;
            public string notes;

            /// <summary>
            /// Ignores the ISO code and returns the same fixed number whatever it is given.
            /// </summary>
            public long FindNoPaysFromISO(string iso)
            {
                return 16384L;
            }

            /// <summary>
            /// Looks the member up by each address in turn and stops at the first lookup that
            /// yields a member number. Otherwise it keeps the last lookup as a new member, filled
            /// with placeholder names and the site's store, card type and country. Non-empty
            /// incoming fields then overwrite the member's, and it is saved only if something
            /// changed. An empty or missing first address skips the customer. Errors are logged,
            /// not thrown, so one bad customer does not stop the others.
            /// </summary>
            public void Import(LinkApi lnkApi, ContexteMetier ctx)
            {
                string mail = "";
                if (mails != null && mails.Length > 0) mail = mails[0];
                if (mail == "") return;
                using (ctx.Logs.Do("Importation du client {0}", mail))
                {
                    try
                    {
                        MetierClient cli = null;
                        if (mails != null)
                        {
                            foreach (var mailAlt in mails)
                            {
                                cli = MetierClient.LoadMail(ctx, mailAlt, null);
                                if (cli.GetMembreNoMembre() != null)
                                {
                                    break;
                                }
                            }
                        }

                        if (cli.IsCreation())
                        {
                            // Placeholder identity for a new member; real names, when sent,
                            // replace it just below.
                            cli.SetMembreIdent("");
                            cli.SetMembreNom("INCONNU");
                            cli.SetMembrePrenom("INCONNU");
                            cli.SetMembreMail(mail);
                            cli.SetMembreChef(true);

                            cli.SetFamilleClientNoMagasin(lnkApi.Configuration.NoMagasinRef);
                            cli.SetNoTypeCarte(lnkApi.Configuration.NoTypeCarte);
                            cli.SetAdressesNoPays(lnkApi.Configuration.NoPaysMagRef);
                        }

                        if (title != null && title != "") cli.SetMembreIdent(title);
                        if (lastname != null && lastname != "") cli.SetMembreNom(lastname);
                        if (firstname != null && firstname != "") cli.SetMembrePrenom(firstname);
                        // The primary address always wins, even when the member was found through
                        // a later address.
                        if (mail != null && mail != "") cli.SetMembreMail(mail);
                        if (notes != null && notes != "") cli.SetMembreMemo(notes);

                        if (optin != null)
                        {
                            // 0 turns mailing off; any other value sets the single-client mailing
                            // type.
                            cli.SetMembreTypeMailingMembre(optin == 0 ? TypeMailingMembre.MailingAucun : TypeMailingMembre.MailingClientUnique);
                        }

                        if (birthday.HasValue)
                        {
                            // Birth years up to 1900 are ignored.
                            if (birthday.Value.Year > 1900) cli.SetMembreDateDeNaissance(birthday);
                        }

                        if (cli.IsChanged())
                        {
                            if (cli.IsCreation()) ctx.Logs.Info("Importation du nouveau client {0}", mail);
                            else ctx.Logs.Info("Importation des changements pour le client {0}", mail);
                            cli.Sauvegarde(ctx, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ctx.Logs.Error(ex, "Erreur lors de l'importation du client {0}", mail);
                    }
                }
            }
        }

        /// <summary>
        /// XML form of an &lt;order&gt; from api_pullchanges. Import turns it into a sale (debit)
        /// at the reference store's till, with product, shipping and wrapping lines, payments for
        /// the paid total, vouchers and discounts, and a balancing entry.
        /// </summary>
        [XmlRoot("order")]
        public class OrderImport
        {
            /// <summary>
            /// One ordered product: sku and ean13 come as attributes, and prices and tax rate as
            /// child elements. Import reads only qty, tax_rate, product_price_tax_incl and
            /// total_price_tax_incl.
            /// </summary>
            public class Detail
            {
                [XmlAttribute("sku")]
                public string sku = "";
                [XmlAttribute("ean13")]
                public string gencode = "";
                public string warehouse;
                public int qty;
                public decimal tax_rate;
                public decimal product_price_tax_excl;
                public decimal product_price_tax_incl;
                public decimal unit_price_tax_excl;
                public decimal unit_price_tax_incl;
                public decimal total_price_tax_excl;
                public decimal total_price_tax_incl;
                public decimal reduction_percent;
                public decimal reduction_amount_tax_excl;
                public decimal reduction_amount_tax_incl;
            }

            /// <summary>
            /// Read from &lt;voucher code="..."&gt;amount&lt;/voucher&gt;; Import books a voucher
            /// without a code as a till discount.
            /// </summary>
            public class Voucher
            {
                [XmlAttribute("code")]
                public string code;
                [XmlText]
                public decimal amount;
            }

            [XmlAttribute("id")]
            public int id;
            public string date;
            public string reference;
            public string mail;
            /// <summary>
            /// Defaults to ? when the order has no &lt;payment&gt; element.
            /// </summary>
            public string payment = "?";
            public decimal total_discounts_tax_incl;
            public decimal total_discounts_tax_excl;
            public decimal total_products_tax_incl;
            public decimal total_products_tax_excl;
            public decimal total_shipping_tax_incl;
            public decimal total_shipping_tax_excl;
            public decimal total_shipping_tax_rate;
            public decimal total_wrapping_tax_incl;
            public decimal total_wrapping_tax_excl;
            public decimal total_wrapping_tax_rate;
            public decimal total_tax_incl;
            public decimal total_paid;
            [XmlArrayItem("voucher")]
            public Voucher[] vouchers;
            [XmlArrayItem("product")]
            public Detail[] details;

            /// <summary>
            /// Returns true when the order was imported or had to be skipped. It returns false only
            /// when an exception was caught, which makes ImportChanges keep its checkpoint. An
            /// order is skipped when it has no reference or no products, when a sale is already
            /// tagged with it, or when a sale line carries the older label text for it on or after
            /// its date.
            /// </summary>
            public bool Import(LinkApi lnkApi, ContexteMetier ctx)
            {
                if (reference == null || details == null) return true;

                var configuration = lnkApi.Configuration;

                using (ctx.Logs.Do("Importation de la commande #{0}", reference))
                {
                    var description = String.Format("Commande PrestaShop {0} #{1}", configuration.CodedNoSite, reference);

                    try
                    {
                        // The tag made of site and order id identifies the order across runs. When
                        // a debit already has it, the order is not imported a second time.
                        var tag = String.Format("prestashop:{0}/{1}", configuration.CodedNoSite, id);
                        if (MetierDebit.LoadTag(ctx, tag, true, true).Count > 0) return true;

                        var localTime = StringSQL.FromSQLDateTime(date).ToLocalTime();
                        bool okToImport = true;
                        // Older duplicate check. A sale line dated on or after the order, labelled
                        // 'Commande PrestaShop <site> n°<id>' alone or followed by a space, comma
                        // or dash, blocks the import. ILIKE makes the match case-insensitive.
                        ctx.SQLReader(string.Format(@"SELECT l.no_ligvte 
                                                FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) 
                                                WHERE e.date_vte >= '{1}' AND (
                                                    l.libelle ILIKE '{0}' OR 
                                                    l.libelle ILIKE '{0} %' OR 
                                                    l.libelle ILIKE '{0},%' OR 
                                                    l.libelle ILIKE '{0}-%')",
                                                FormatString.SqlEscape(String.Format("Commande PrestaShop {0} n°{1}", configuration.CodedNoSite, id)),
                                                StringSQL.FormatSQLDate(localTime)), result => { okToImport = false; });

                        if (!okToImport) return true;
                        
                        // The sale goes into the sales day for the order's local time at the
                        // reference store and configured till. The logged day of that sale may
                        // differ from the order date.
                        var dv = MetierJourneeVente.AutoCreateVente(ctx, localTime, configuration.NoMagasinRef, (short) configuration.CodeCaisse);
                        dv.Sauvegarde(ctx, true);
                        ctx.Logs.Info("Importation de la commande #{0} du {1} en date du {2}", reference, localTime.ToShortDateString(), dv.GetEntVteDateVte().ToShortDateString());

                        var deb = dv.CreateDebit(ctx, configuration.NoVendeur);
                        deb.SetLigVteLibelle(description);
                        deb.SetLigVteTag(tag);
                        deb.SetVenteInternet(true);

                        // A known member gets their card attached. When AddCarte attaches none, a
                        // card of the configured type, dated at the order, is created and the
                        // attach is tried again.
                        var cli = MetierClient.LoadMail(ctx, mail);
                        if (cli.GetMembreNoMembre() != null)
                        {
                            deb.AddCarte(ctx, null, cli.GetMembreNoMembre());
                            if (!deb.IsCarte())
                            {
                                var mcc = new MetierCarteClient();
                                mcc.SetCarteClientDateEmit(localTime);
                                mcc.SetCarteClientNoTypeCarte(ctx, configuration.NoTypeCarte);
                                mcc.SetCarteClientNoMembre(cli.GetMembreNoMembre());
                                mcc.Sauvegarde(ctx, false);
                                deb.AddCarte(ctx, null, cli.GetMembreNoMembre());
                            }
                        }

                        var prices = 0.0m;

                        foreach (var det in details)
                        {
                            var typeCode = -1;
                            string code_found = null;

                            // Type 0 codes are matched against sku and type 1 codes against ean13,
                            // both limited to codes linked to a critmod and a real size. The
                            // callback overwrites until it has taken a type 0 row, so a sku match
                            // beats an ean match whatever the row order: rows of type 1 then 0 end
                            // on 0, and rows of type 0 then 1 stay on 0.
                            ctx.SQLReader(string.Format(@"SELECT c.type, c.code, cc.no_critmod, cc.no_libtaille                                            
                                            FROM code AS c
                                            LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code)
                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                            LEFT JOIN critmod AS cr ON (cr.no_critmod = cc.no_critmod)
                                            LEFT JOIN modele AS m ON (m.no_modele = cr.no_modele)
                                            WHERE ((c.type = 0 AND c.code = '{0}') OR (c.type = 1 AND c.code = '{1}')) AND cc.no_critmod IS NOT NULL AND cc.no_libtaille IS NOT NULL AND lt.libelle <> '.' AND lt.libelle <> ''",
                                                    FormatString.SqlEscape(det.sku),
                                                    FormatString.SqlEscape(det.gencode),
                                                    configuration.NoPaysMagRef),
                                            result =>
                                            {
                                                if (typeCode != 0)
                                                {
                                                    typeCode = result.DataReader.GetInt16(0);
                                                    code_found = result.DataReader.GetString(1).Trim();
                                                }
                                            });

                            // Without a database match, ean13 and then sku are used as the code
                            // given to AddDetail. If both are blank, the line goes to the
                            // configured misc product at the shop's price.
                            if (code_found == null)
                            {
                                code_found = det.gencode;
                                if (code_found == null || code_found.Trim() == "")
                                {
                                    code_found = det.sku;
                                }
                            }

                            MetierDebit.DetVte ldv;

                            if (code_found == null || code_found.Trim() == "")
                            {
                                ldv = deb.AddDetail(ctx, configuration.RFS_Divers.No, det.qty, det.product_price_tax_incl);
                            }
                            else
                            {
                                ldv = deb.AddDetail(ctx, code_found, TAction.taVente, det.qty, det.product_price_tax_incl);
                            }
                            // Tax factor from a percent rate: 20 gives 1.20.
                            ldv.Taxe1 = 1.0m + (det.tax_rate / 100m);
                            // The line total is the shop's tax-included total rounded to 2
                            // decimals, and it feeds the balance check below.
                            ldv.PVT = Math.Round(det.total_price_tax_incl, 2);
                            prices += ldv.PVT;
                        }

                        // Shipping and wrapping become their own lines on configured products.
                        // Their PVT, as set by AddDetail, is added to the line total.
                        if (total_shipping_tax_incl != 0)
                        {
                            var ldv = deb.AddDetail(ctx, configuration.RFS_FraisDePort.No, 1, total_shipping_tax_incl);
                            ldv.Taxe1 = 1.0m + (total_shipping_tax_rate / 100m);
                            prices += ldv.PVT;
                        }

                        if (total_wrapping_tax_incl != 0)
                        {
                            var ldv = deb.AddDetail(ctx, configuration.RFS_Emballage.No, 1, total_wrapping_tax_incl);
                            ldv.Taxe1 = 1.0m + (total_wrapping_tax_rate / 100m);
                            prices += ldv.PVT;
                        }

                        var rg = 0.0m;
                        var amount = total_paid;

                        // An unknown payment type returns 0 and is replaced, after a warning, by
                        // the fallback mode obtained with the second argument true.
                        var paymentMR = configuration.GetNoReglementFor(ctx, payment, false);
                        if (paymentMR == 0)
                        {
                            ctx.Logs.Warning("Règlement PrestaShop type '{0}' inconnu, utilisation du mode RG en substitut.", payment);
                            paymentMR = configuration.GetNoReglementFor(ctx, payment, true);
                        }
                        // The whole amount paid becomes one payment line.
                        deb.AddModReg(paymentMR, amount);
                        rg += amount;

                        if (vouchers != null)
                        {
                            foreach (var voucher in vouchers)
                            {
                                if (voucher.code == null || voucher.code == "")
                                {
                                    deb.AddModReg(configuration.GetNoReglementFor(ctx, "remise_caisse", true), voucher.amount);
                                    rg += voucher.amount;
                                }
                                else
                                {
                                    // A coded voucher is matched to a local voucher first, and its
                                    // payment amount is set to the shop's amount. Unmatched codes
                                    // become a generic voucher payment.
                                    var modr = deb.AddBonModReg(ctx, voucher.code);
                                    if (modr != null)
                                    {
                                        modr.Rg = voucher.amount;
                                        rg += modr.Rg;
                                    }
                                    else
                                    {
                                        deb.AddModReg(configuration.GetNoReglementFor(ctx, "voucher", true), voucher.amount);
                                        rg += voucher.amount;
                                    }
                                }
                            }
                        }

                        // Cart discounts are paid with the till-discount mode, like vouchers
                        // without a code.
                        if (total_discounts_tax_incl != 0)
                        {
                            deb.AddModReg(configuration.GetNoReglementFor(ctx, "remise_caisse", true), total_discounts_tax_incl);
                            rg += total_discounts_tax_incl;
                        }

                        // Both totals are rounded, then any gap is closed. Payments below the
                        // lines get an extra till-discount payment (called with an extra true
                        // flag); payments above the lines get a misc line. With lines of 50.00 and
                        // payments of 45.00, a 5.00 payment is added; with payments of 52.00, a
                        // 2.00 misc line is added.
                        prices = Math.Round(prices, 2);
                        rg = Math.Round(rg, 2);

                        if (prices != rg)
                        {
                            if (rg < prices)
                            {
                                deb.AddModReg(configuration.GetNoReglementFor(ctx, "remise_caisse", true, true), prices - rg);
                            }
                            else
                            {
                                deb.AddDetail(ctx, configuration.RFS_Divers.No, 1, rg - prices);
                            }
                        }

                        deb.Sauvegarde(ctx, false);
                    }
                    catch (Exception ex)
                    {
                        ctx.Logs.Error(ex, "Erreur lors de l'importation de la commande #{0}", reference);
                        return false;
                    }
                }
                return true;
            }
        }

        public void ImportChanges(ContexteMetier ctx)
        {
            // appelé seul (hors Sync), les points de reprise ne sont pas encore lus
            if (_SyncInfos == null) LoadSyncInfos(ctx);
            // Fetches customers and orders changed since the changes checkpoint and imports each
            // as it is read from the XML. The new checkpoint is the date attribute of <changes>
            // or, without one, the server time of the response. It is saved only when at least one
            // element was imported.
            SyncInfo syncChanges = GetSyncInfo("changes");
            string depuis = syncChanges.LM;
            using (ctx.Logs.Do("Téléchargement des modifications des clients et commandes depuis le {0}", syncChanges.LM))
            {
                // The since value is the stored checkpoint text as it is.
                string response = SendToAPI(ctx, String.Format("api_pullchanges&since={0}", syncChanges.LM));
                
                var settings = new XmlReaderSettings();
                // Comments, processing instructions and whitespace are skipped, so only elements
                // and text reach the depth tests below.
                settings.IgnoreComments = true;
                settings.IgnoreProcessingInstructions = true;
                settings.IgnoreWhitespace = true;

                int nbImports = 0;
                bool commandeEnErreur = false;
                
                using (XmlReader reader = XmlReader.Create(new StringReader(response), settings))
                {
                    while (reader.Read() && reader.Name != "changes") ;

                    // The reader has skipped to the <changes> element. If there is none, it
                    // reached the end of input, the checkpoint is left alone and the loop below
                    // exits at once.
                    if (reader.Name == "changes")
                    {
                        if (reader.AttributeCount > 0)
                        {
                            var next = reader.GetAttribute("date");
                            if (next != null)
                            {
                                syncChanges.LM = next;
                            }
                            else
                            {
                                // Uses the Date header of the pull response, recorded by
                                // SendToAPI.
                                syncChanges.LM = StringSQL.FormatSQLDateTime(_ServerTime.Value);
                            }
                        }
                        else
                        {
                            syncChanges.LM = StringSQL.FormatSQLDateTime(_ServerTime.Value);
                        }
                    }

                    // Walks the direct children of <changes>. Deserialize consumes a whole element
                    // and leaves the reader on the next node, so no Read follows it. Other depth-1
                    // nodes are stepped over with Read, and at any other depth Read advances until
                    // the end of input.
                    while (true)
                    {
                        if (reader.Depth == 1)
                        {
                            switch (reader.Name)
                            {
                                // Customer errors are logged inside Import and never hold the
                                // checkpoint back.
                                case "customer":
                                    ((CustomerImport)new XmlSerializer(typeof(CustomerImport)).Deserialize(reader)).Import(this, ctx);
                                    nbImports++;
                                    break;
                                case "order":
                                    // A failed order sets the flag; orders already imported are
                                    // skipped on the next pass by their tag.
                                    if (!((OrderImport)new XmlSerializer(typeof(OrderImport)).Deserialize(reader)).Import(this, ctx)) commandeEnErreur = true;
                                    nbImports++;
                                    break;
                                default:
                                    if (reader.Read()) continue;
                                    break;
                            }
                        }
                        else if (!reader.Read())
                        {
                            break;
                        }
                    }
                }

                // une commande en erreur est redemandée au prochain passage : le point de reprise reste où il était
                if (commandeEnErreur) syncChanges.LM = depuis;
                // A run in which nothing was imported does not save its new checkpoint here.
                if (nbImports > 0)
                {
                    SaveSyncInfos(ctx);
                }
            }
        }

        /// <summary>
        /// Puts a non-empty number into mobile if it matches the mobile pattern, otherwise into
        /// phone if it matches the phone pattern. A number matching neither changes nothing, and an
        /// earlier value is overwritten only on a match.
        /// </summary>
        private void FillPhone(string regExMobile, string regExPhone, string number, ref string mobile, ref string phone)
        {
            if (number != "" && number != null)
            {
                if (FormatString.IsPhone(number, regExMobile))
                {
                    mobile = number;
                }
                else
                {
                    if (FormatString.IsPhone(number, regExPhone))
                    {
                        phone = number;
                    }
                }
            }
        }

        #endregion

        #region Export des données

        /// <summary>
        /// Writes one &lt;voucher&gt; per voucher whose voucher row or member row changed since the
        /// bons checkpoint. ref is the voucher's trimmed code and for is the member's mail.
        /// Published vouchers carry a name, dates, and either a percentage or an amount with its
        /// currency; the others are sent with deleted="1".
        /// </summary>
        private void PrepareBons(ExecuteOnStreamArgs args)
        {
            using (args.ctx.Logs.Do("Préparation des informations des bons"))
            {
                // The checkpoint compares GREATEST(b.t_lastmodif, m.t_lastmodif), so editing a
                // member resends their vouchers.
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("bons"), "b", "m");
                var xmlOutput = args.xmlOutput;
                // published is computed in SQL. It needs a positive amount or percentage, a member
                // with a mail, no return count or return date, no quarantine on the voucher or the
                // member, and a type among the three listed.
                args.ctx.SQLReader(string.Format(@"SELECT 
                                                    m.mail,
                                                    c.code,
                                                    b.date_emis,
                                                    b.date_validite,
                                                    b.montant,
                                                    b.pourcentage,
                                                    b.libelle,
                                                    b.type_bon, 
                                                    mo.nom AS monnaie_nom,
                                                    mo.symbole AS monnaie_symbole,
                                                    mo.code_int AS monnaie_code,
                                                        (   
                                                            (b.montant > 0 OR (b.pourcentage IS NOT NULL AND b.pourcentage > 0)) AND
                                                            m.mail <> '' AND 
                                                            m.mail IS NOT NULL AND 
                                                            b.no_membre IS NOT NULL AND 
                                                            b.n_retour = 0 AND 
                                                            b.date_retour IS NULL AND 
                                                            b.quarantaine = 0 AND 
                                                            b.type_bon IN ({0}) AND 
                                                            m.quarantaine = 0
                                                        ) AS published
                                                    FROM bon AS b 
                                                        LEFT JOIN membre AS m ON (m.no_membre = b.no_membre)
                                                        LEFT JOIN monnaies AS mo ON (mo.no_monnaies = b.no_monnaies)
                                                        LEFT JOIN code AS c ON (c.no_code = b.no_code)                                    
                                                    WHERE {1}",
                                                  StringSQL.GenerationIN(new[] { (int) TType_Bon.tbAchatBon, (int) TType_Bon.tbRetour, (int) TType_Bon.tbChoix }),
                                                  synchronizer.GetSQLWhere()),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("voucher");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "code").Trim());
                                              xmlOutput.WriteAttributeString("for", ExtDataReader.GetString(dr, "mail"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetString(dr, "libelle"));
                                                  xmlOutput.WriteElementString("emit_date", StringSQL.FormatSQLDate(ExtDataReader.GetDateTime(dr, "date_emis").Value));

                                                  var validUntil = StringSQL.FormatSQLDate(ExtDataReader.GetDateTime(dr, "date_validite").Value);
                                                  // The formatted date is compared as a string, so
                                                  // valid_until is written only for dates that sort
                                                  // after '1980'.
                                                  if (validUntil.CompareTo("1980") > 0)
                                                  {
                                                      xmlOutput.WriteElementString("valid_until", validUntil);
                                                  }

                                                  string pourcentage = ExtDataReader.GetString(dr, "pourcentage");
                                                  // The percentage is stored as a fraction, so 0.15 is
                                                  // sent as 15.00. A zero, empty or missing percentage
                                                  // makes it an amount voucher.
                                                  if (pourcentage != null && pourcentage != "" && pourcentage != "0")
                                                  {
                                                      xmlOutput.WriteElementString("percentage", String.Format(CultureInfo.InvariantCulture, "{0:F2}", Convert.ToDecimal(pourcentage) * 100.0m));
                                                  }
                                                  else
                                                  {
                                                      xmlOutput.WriteElementString("amount", String.Format(CultureInfo.InvariantCulture, "{0:F2}", ExtDataReader.GetDecimal(dr, "montant")));
                                                      xmlOutput.WriteStartElement("currency");
                                                      xmlOutput.WriteAttributeString("code", ExtDataReader.GetString(dr, "monnaie_code").Trim());
                                                      xmlOutput.WriteAttributeString("symb", ExtDataReader.GetString(dr, "monnaie_symbole").Trim());
                                                      xmlOutput.WriteValue(ExtDataReader.GetString(dr, "monnaie_nom"));
                                                      xmlOutput.WriteEndElement();
                                                  }
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes one &lt;customer&gt;, keyed by mail, for each member with a mail whose member or
        /// family row changed since the clients checkpoint, in mail order. Published members, where
        /// neither the member nor the family is quarantined, get identity, phones, opt-in, memo,
        /// birth date and creation date. The others are sent as deleted.
        /// </summary>
        private void PrepareClient(ExecuteOnStreamArgs args)
        {
            using (args.ctx.Logs.Do("Préparation des informations des clients"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("clients"), "m", "fc");
                var xmlOutput = args.xmlOutput;
                var done = 0;
                // The birth day, month and year columns are chosen by appending the configured
                // CritAnniv suffix to jj, mm and aa.
                args.ctx.SQLReader(string.Format(@"SELECT 
                                    m.mail, m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, m.memo, fc.date_create, m.flag AS optin, m.jj{1} AS birthday, m.mm{1} AS birthmonth, m.aa{1} AS birthyear, 
                                    (m.quarantaine = 0 AND fc.quarantaine = 0) AS published
                                FROM membre AS m
                                    LEFT JOIN familleclient AS fc ON (fc.no_familleclient = m.no_familleclient)
                                WHERE
                                    {0} AND mail IS NOT NULL AND mail <> ''
                                ORDER BY mail", synchronizer.GetSQLWhere(), Configuration._SpecificConfig.CritAnniv),
                                   row =>
                                   {
                                       var dr = row.DataReader;
                                       xmlOutput.WriteStartElement("customer");
                                       xmlOutput.WriteAttributeString("mail", ExtDataReader.GetString(dr, "mail"));
                                       if (ExtDataReader.GetBoolean(dr, "published"))
                                       {
                                           if (ExtDataReader.GetString(dr, "ident") != "") xmlOutput.WriteElementString("title", ExtDataReader.GetString(dr, "ident").ToUpper());
                                           xmlOutput.WriteElementString("lastname", ExtDataReader.GetString(dr, "nom").ToUpper());
                                           xmlOutput.WriteElementString("firstname", FormatString.StylePrenom(ExtDataReader.GetString(dr, "prenom")));

                                           xmlOutput.WriteElementString("phone", ExtDataReader.GetString(dr, "tel1"));
                                           xmlOutput.WriteElementString("mobile", ExtDataReader.GetString(dr, "tel2"));

                                           // Opt-in is 1 only for the single-client mailing type,
                                           // the same value CustomerImport sets for a non-zero
                                           // optin.
                                           xmlOutput.WriteElementString("optin", ExtDataReader.GetInt32(dr, "optin") == (int)TypeMailingMembre.MailingClientUnique ? "1" : "0");
                                           xmlOutput.WriteElementString("memo", ExtDataReader.GetString(dr, "memo"));

                                           // The birth date is built up from the first day of
                                           // 1800. A year above 99 is taken as is: 1975 adds 175
                                           // years. A two-digit 85 gives 1800 + 100 + 85 when 85
                                           // is above the current two-digit year. Month and day
                                           // are added as offsets, so month 3 and day 14 give the
                                           // 14th of March. The date is sent only when its year is
                                           // after 1900, so a zero year sends nothing.
                                           var dt = new DateTime(1800, 1, 1);
                                           if (ExtDataReader.GetInt32(dr, "birthyear") > 99)
                                           {
                                               dt = dt.AddYears(ExtDataReader.GetInt32(dr, "birthyear") - 1800);
                                           }
                                           else
                                           {
                                               if (ExtDataReader.GetInt32(dr, "birthyear") > 0)
                                               {
                                                   // année sur deux chiffres : 19xx si elle dépasse l'année en cours, sinon 20xx
                                                   dt = dt.AddYears(ExtDataReader.GetInt32(dr, "birthyear") > DateTime.Today.Year % 100 ? 100 : 200).AddYears(ExtDataReader.GetInt32(dr, "birthyear"));
                                               }
                                           }
                                           if (ExtDataReader.GetInt32(dr, "birthmonth") > 1)
                                           {
                                               dt = dt.AddMonths(ExtDataReader.GetInt32(dr, "birthmonth") - 1);
                                           }
                                           if (ExtDataReader.GetInt32(dr, "birthday") > 1)
                                           {
                                               dt = dt.AddDays(ExtDataReader.GetInt32(dr, "birthday") - 1);
                                           }
                                           if (dt.Year > 1900) xmlOutput.WriteElementString("birthdate", StringSQL.FormatSQLDate(dt));

                                           xmlOutput.WriteElementString("date_add", StringSQL.FormatSQLDate(ExtDataReader.GetDateTime(dr, "date_create").Value));
                                       }
                                       else
                                       {
                                           xmlOutput.WriteAttributeString("deleted", "1");
                                       }
                                       xmlOutput.WriteEndElement();
                                       done += 1;
                                   });
                if (done > 0) args.ctx.Logs.Info("{0} clients préparés", done);
                synchronizer.Commit();
            }
        }

        // Préparation du catalogue pour Prestashop
        private void PrepareCatalogAddProductIf(ContexteMetier ctx, HashSet<string> productsList, SyncInfo syncInfo, string modeleQuery, string elt, bool hasSiTable = true)
        {
            // Builds the sub-select of elt numbers changed since the checkpoint. It runs
            // modeleQuery with that sub-select in place of {0} and adds the model numbers returned
            // to productsList. With a site table, the change time is the later of the base row and
            // the si_ row. PostgreSQL's GREATEST ignores NULL, so a missing si_ row falls back to
            // the base time.
            var sb = new StringBuilder();

            sb.Append("SELECT e.no_");
            sb.Append(elt);
            sb.Append(" FROM ");
            sb.Append(elt);
            sb.Append(" AS e ");
            if (hasSiTable)
            {
                sb.AppendFormat(" LEFT JOIN si_{0} AS se ON (se.no_{0} = e.no_{0} AND se.no_si_site = {1})", elt, Configuration.NoSite);
            }            
            sb.Append(" WHERE ");

            // Timestamps are compared as text with the checkpoint string. Syncer stores that
            // string in the same ::TEXT form, read from the database clock.
            sb.AppendFormat("{0} > '{1}'", hasSiTable ? "GREATEST(e.t_lastmodif, se.t_lastmodif)::TEXT" : "e.t_lastmodif::TEXT", syncInfo.LM);
            
            foreach (var modele in ctx.SqlQueryListString(String.Format(modeleQuery, sb.ToString())))
            {
                productsList.Add(modele);
            }
        }

        /// <summary>
        /// Loads the rate of each tax group for the reference store's country, once per instance.
        /// Only first-order taxes whose rate period covers now are kept, and the highest rate wins
        /// when several match. Later calls reuse the cache, so a rate change needs a new LinkApi.
        /// </summary>
        private void LoadTauxTVA(ContexteMetier ctx)
        {
            if (_TauxTaxes == null)
            {
                _TauxTaxes = new Dictionary<string, decimal>();
                ctx.SQLReader(string.Format(@"SELECT t.no_groupe_taxe AS id, MAX(tt.taux) AS tx FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe) WHERE tt.quarantaine = 0 AND NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.ordre = 1 AND t.quarantaine = 0 GROUP BY t.no_groupe_taxe", Configuration.NoPaysMagRef),
                                        row => _TauxTaxes.Add(ExtDataReader.GetString(row.DataReader, "id"), ExtDataReader.GetDecimal(row.DataReader, "tx")));
            }
        }

        /// <summary>
        /// Throws if the cache was not loaded. An unknown group gives 0, so prices divided by 1 +
        /// rate pass through unchanged.
        /// </summary>
        private decimal GetTauxTVA(string noGroupTaxes)
        {
            if (_TauxTaxes == null) throw new Exception("les taxes n'ont pas été préchargées");
            if (_TauxTaxes.ContainsKey(noGroupTaxes))
            {
                return _TauxTaxes[noGroupTaxes];
            }
            return 0;
        }

        /// <summary>
        /// Decides, for each level column, whether variant rows must show that level. It works from
        /// the published variants' rows, each holding the four level numbers and then the size
        /// label. An empty list gives all false.
        /// </summary>
        public bool[] LevelsUses(List<string[]> data)
        {
            var conf = Configuration._SpecificConfig;

            var res = new bool[conf.ParametrageNiveaux.Length];

            if (data.Count > 0)
            {
                for (int i = 0; i < conf.ParametrageNiveaux.Length; i++)
                {
                    // Toujours: the level is used as soon as one row has a level number other than
                    // 16384.
                    if (conf.ParametrageNiveaux[i] != PrestaShopNiveauDetail.Toujours)
                    {
                        // Automatique: the level is used when the rows do not all carry the same
                        // number.
                        res[i] = conf.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Automatique;

                        if (conf.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Automatique)
                        {
                            //  teste si tous les NO sont identiques
                            bool differents = false;
                            // Each row is compared with the previous one, the first with itself.
                            // Any change means the numbers are not all equal.
                            string valueCell = data[0][i];
                            foreach (var row in data)
                            {
                                if (row[i] != valueCell)
                                {
                                    differents = true;
                                    break;
                                }

                                valueCell = row[i];
                            }
                            res[i] = differents;
                        }
                        else
                        {
                            // utilisé dans critère d'unicité
                            bool exists = false;
                            // Any other setting: the level is used only when rows would collide
                            // without it. The key joins every other column, size included, with
                            // semicolons, for example '7;16384;16384;M;' when level 1 is removed.
                            // A repeated key means two variants differ only at this level.
                            var cles = new HashSet<string>();
                            foreach (var row in data)
                            {
                                var sb = new StringBuilder();
                                for (int j = 0; j < row.Length; j++)
                                {
                                    if (j != i)
                                    {
                                        sb.Append(row[j]);
                                        sb.Append(";");
                                    }
                                }
                                string key = sb.ToString();
                                if (cles.Contains(key))
                                {
                                    exists = true;
                                    break;
                                }
                                cles.Add(key);
                            }
                            res[i] = exists;
                        }
                    }
                    else
                    {
                        // test si tous les no sont == 16384
                        res[i] = false;
                        foreach (var row in data)
                        {
                            if (row[i] != "16384")
                            {
                                res[i] = true;
                                break;
                            }
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Exports products in batches of 1,000 models. Without a product list, it sends the models
        /// that have a size, level, critmod, collection or model row changed since the produits
        /// checkpoint. Each batch reads one row per article of the reference store and groups
        /// consecutive rows with the same no into an InfoModele. Afterwards it writes stock and
        /// promos for every critmod met, then each taxonomy section, forcing in the ids used by
        /// published articles.
        /// </summary>
        private void PrepareCatalog(ExecuteOnStreamArgs args, IEnumerable<string> products = null)
        {
            var manufacturers = new HashSet<string>();
            var rayons = new HashSet<string>();
            var familles = new HashSet<string>();
            var rfs = new HashSet<string>();
            var categories1 = new HashSet<string>();
            var categories2 = new HashSet<string>();
            var categories3 = new HashSet<string>();
            var categories4 = new HashSet<string>();
            var collections = new HashSet<string>();
            var saisons = new HashSet<string>();

            using (args.ctx.Logs.Do("Préparation des informations des produits"))
            {
                args.ctx.Logs.DoStep("calcul travail à faire");

                var xmlOutput = args.xmlOutput;
                var critmodsToDo = new HashSet<string>();
                
                Syncer synchronizer = null;
                HashSet<string> hsModeles;

                if (products == null)
                {
                    hsModeles = new HashSet<string>();

                    synchronizer = new Syncer(args.ctx, GetSyncInfo("produits"), "mo");

                    // Size and collection tables have no site-specific table, hence false.
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critcode AS cc LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod) WHERE cc.no_libtaille IN ({0})", "libtaille", false);
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau1 IN ({0})", "niveau1");
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau2 IN ({0})", "niveau2");
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau3 IN ({0})", "niveau3");
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau4 IN ({0})", "niveau4");
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_critmod IN ({0})", "critmod");
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_collection IN ({0})", "collection", false);
                    // For modele itself the sub-select already returns model numbers, so the query
                    // is just {0}.
                    PrepareCatalogAddProductIf(args.ctx, hsModeles, synchronizer.SyncInfo, "{0}", "modele");
                }
                else
                {
                    hsModeles = new HashSet<string>(products);
                }

                var lsModeles = new Queue<string>(hsModeles);
                // Rates must be cached before InfoModele and InfoDeclinaison call GetTauxTVA.
                LoadTauxTVA(args.ctx);
                hsModeles = null;
                
                var done = 0;
                var total = lsModeles.Count;

                // The product key is the model number alone or, with _ModeleDefinition, the model
                // number plus the listed level numbers, so one model splits into one product per
                // level value. With levels {1} the key is CONCAT(mo.no_modele::VARCHAR, '-',
                // crit.no_niveau1::VARCHAR), for example 123-45.
                string sqlNoProduit = "mo.no_modele";
                if (Configuration._SpecificConfig._ModeleDefinition != null && Configuration._SpecificConfig._ModeleDefinition.Length > 0)
                {
                    sqlNoProduit = "CONCAT(" + sqlNoProduit + "::VARCHAR";
                    foreach(var idx in Configuration._SpecificConfig._ModeleDefinition)
                    {
                        sqlNoProduit += ", '-', crit.no_niveau" + idx + "::VARCHAR";
                    }
                    sqlNoProduit += ")";
                }

                while (lsModeles.Count > 0)
                {
                    // total is above zero here, because the loop only runs while models are
                    // queued.
                    args.ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, (done * 100) / total);

                    var llmodeles = new List<string>();
                    while (llmodeles.Count < QueueIterationCount && lsModeles.Count > 0)
                    {
                        llmodeles.Add(lsModeles.Dequeue());
                    }

                    if (llmodeles.Count > 0)
                    {
                        InfoModele currentModele = null;
                        // published is true for articles in the published-article sub-select. ref
                        // and ean13 are the comma-joined type 0 and type 1 codes of the article's
                        // critmod and size; ean13 is NULL when NoEanAutoFromModeAndColor is set.
                        // themes packs each theme as seven ;-separated fields joined by ¤, with ;
                        // inside labels replaced by commas. photos is the ordered photo list of
                        // the critmod's sequence.
                        args.ctx.SQLReader(string.Format(@"SELECT 
                                            {5} AS no, 
                                            crit.no_critmod, art.no_article,
                                            (art.no_article IN ({2})) AS published,

                                            (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 0) AS ref,
                                            {4} AS ean13,
                                
                                            lt.libelle AS lt_libelle, lt.ordre AS lt_ordre, mo.poids AS mo_poids, mo.volume AS mo_volume, mo.ecotaxeht AS mo_ecotaxeht, simo.description AS simo_description,
                                            simo.summary AS simo_summary,
                                            mo.no_groupe_taxe AS mo_taxes, mo.flag AS mo_flag,
                                            mo.no_modele AS mo_no_modele,
                                            mo.code_modele AS mo_code_modele, simo.libelle AS simo_libelle, mo.libelle AS mo_libelle, 
                                            ma.no_marque AS ma_no_marque, ma.nom AS ma_nom, sima.libelle as sima_libelle,
                                            ray.no_rayon AS ray_no_rayon, ray.libelle AS ray_libelle, siray.libelle AS siray_libelle, 
                                            fam.no_famille AS fam_no_famille, fam.libelle AS fam_libelle, sifam.libelle AS sifam_libelle, 
                                            rfs.no_sous_famille AS rfs_no_sous_famille, rfs.libelle AS rfs_libelle, sirfs.libelle AS sirfs_libelle,
                                            cat1.no_categorie1 AS cat1_no_categorie1, cat1.libelle AS cat1_libelle, sicat1.libelle AS sicat1_libelle, 
                                            cat2.no_categorie2 AS cat2_no_categorie2, cat2.libelle AS cat2_libelle, sicat2.libelle AS sicat2_libelle, 
                                            cat3.no_categorie3 AS cat3_no_categorie3, cat3.libelle AS cat3_libelle, sicat3.libelle AS sicat3_libelle, 
                                            cat4.no_categorie4 AS cat4_no_categorie4, cat4.libelle AS cat4_libelle, sicat4.libelle AS sicat4_libelle,

                                            niv1.no_niveau1 AS niv1_no_niveau1, niv1.libelle AS niv1_libelle, siniv1.libelle AS siniv1_libelle, siniv1.generic_name AS siniv1_generic_name, siniv1.code_couleur AS siniv1_code_couleur,
                                            niv2.no_niveau2 AS niv2_no_niveau2, niv2.libelle AS niv2_libelle, siniv2.libelle AS siniv2_libelle, siniv2.generic_name AS siniv2_generic_name, siniv2.code_couleur AS siniv2_code_couleur,
                                            niv3.no_niveau3 AS niv3_no_niveau3, niv3.libelle AS niv3_libelle, siniv3.libelle AS siniv3_libelle, siniv3.generic_name AS siniv3_generic_name, siniv3.code_couleur AS siniv3_code_couleur,
                                            niv4.no_niveau4 AS niv4_no_niveau4, niv4.libelle AS niv4_libelle, siniv4.libelle AS siniv4_libelle, siniv4.generic_name AS siniv4_generic_name, siniv4.code_couleur AS siniv4_code_couleur,
                                            col.no_collection AS col_no_collection, col.libelle AS col_libelle,
                                            saison.no_saison AS saison_no_saison, saison.libelle AS saison_libelle,

                                            art.pva AS art_pva, art.paht AS art_paht,
                                            (SELECT STRING_AGG(CONCAT(th.no_theme::TEXT, ';', th.quarantaine::TEXT, ';', REPLACE(th.libelle, ';', ',') , ';', REPLACE(sith.libelle, ';', ','), ';', gt.no_groupetheme::TEXT, ';', gt.quarantaine::TEXT, ';', REPLACE(gt.libelle, ';', ',')), '¤') 
                                                FROM thememodele AS tm 
                                                LEFT JOIN theme As th ON (th.no_theme = tm.no_theme)
                                                LEFT JOIN si_theme As sith ON (sith.no_theme = th.no_theme AND sith.no_si_site = {0})
                                                LEFT JOIN groupetheme As gt ON (gt.no_groupetheme = th.no_groupetheme)
                                                WHERE tm.no_modele = mo.no_modele) AS themes,

                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = crit.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos

                                        FROM article AS art
                                            LEFT JOIN libtaille AS lt ON (lt.no_libtaille = art.no_libtaille)
                                            LEFT JOIN critmod AS crit ON (crit.no_critmod = art.no_critmod)

                                            LEFT JOIN niveau1 AS niv1 ON (niv1.no_niveau1 = crit.no_niveau1)
                                            LEFT JOIN niveau2 AS niv2 ON (niv2.no_niveau2 = crit.no_niveau2)
                                            LEFT JOIN niveau3 AS niv3 ON (niv3.no_niveau3 = crit.no_niveau3)
                                            LEFT JOIN niveau4 AS niv4 ON (niv4.no_niveau4 = crit.no_niveau4)
                                            LEFT JOIN collection AS col ON (col.no_collection = crit.no_collection)
                                            LEFT JOIN saison ON (saison.no_saison = crit.no_saison)

                                            LEFT JOIN modele AS mo ON (mo.no_modele = crit.no_modele)
                                            LEFT JOIN sous_famille AS rfs ON (rfs.no_sous_famille = mo.no_sous_famille)
                                            LEFT JOIN famille AS fam ON (fam.no_famille = rfs.no_famille)
                                            LEFT JOIN rayon AS ray ON (ray.no_rayon = fam.no_rayon)                                        
                                            LEFT JOIN marque AS ma ON (ma.no_marque = mo.no_marque)
                                            LEFT JOIN categorie1 AS cat1 ON (cat1.no_categorie1 = mo.no_categorie1)
                                            LEFT JOIN categorie2 AS cat2 ON (cat2.no_categorie2 = mo.no_categorie2)
                                            LEFT JOIN categorie3 AS cat3 ON (cat3.no_categorie3 = mo.no_categorie3)
                                            LEFT JOIN categorie4 AS cat4 ON (cat4.no_categorie4 = mo.no_categorie4)                                            

                                            LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = crit.no_critmod AND sicrit.no_si_site = {0})
                                            LEFT JOIN si_niveau1 AS siniv1 ON (siniv1.no_niveau1 = crit.no_niveau1 AND siniv1.no_si_site = {0})
                                            LEFT JOIN si_niveau2 AS siniv2 ON (siniv2.no_niveau2 = crit.no_niveau2 AND siniv2.no_si_site = {0})
                                            LEFT JOIN si_niveau3 AS siniv3 ON (siniv3.no_niveau3 = crit.no_niveau3 AND siniv3.no_si_site = {0})
                                            LEFT JOIN si_niveau4 AS siniv4 ON (siniv4.no_niveau4 = crit.no_niveau4 AND siniv4.no_si_site = {0})
                                            LEFT JOIN si_modele AS simo ON (simo.no_modele = mo.no_modele AND simo.no_si_site = {0})
                                            LEFT JOIN si_marque AS sima ON (sima.no_marque = ma.no_marque AND sima.no_si_site = {0})
                                            LEFT JOIN si_sous_famille AS sirfs ON (sirfs.no_sous_famille = rfs.no_sous_famille AND sirfs.no_si_site = {0})
                                            LEFT JOIN si_famille AS sifam ON (sifam.no_famille = fam.no_famille AND sifam.no_si_site = {0})
                                            LEFT JOIN si_rayon AS siray ON (siray.no_rayon = ray.no_rayon AND siray.no_si_site = {0})
                                            LEFT JOIN si_categorie1 AS sicat1 ON (sicat1.no_categorie1 = cat1.no_categorie1 AND sicat1.no_si_site = {0})
                                            LEFT JOIN si_categorie2 AS sicat2 ON (sicat2.no_categorie2 = cat2.no_categorie2 AND sicat2.no_si_site = {0})
                                            LEFT JOIN si_categorie3 AS sicat3 ON (sicat3.no_categorie3 = cat3.no_categorie3 AND sicat3.no_si_site = {0})
                                            LEFT JOIN si_categorie4 AS sicat4 ON (sicat4.no_categorie4 = cat4.no_categorie4 AND sicat4.no_si_site = {0})
                                        WHERE
                                            mo.no_modele IN ({1}) AND art.no_magasin = {3}
                                        ORDER BY mo.no_modele, art.no_critmod, lt.ordre",
                                                            Configuration.NoSite,
                                                            StringSQL.GenerationIN(llmodeles),
                                                            GetSQLPublishedProducts("article.no_article"),
                                                            Configuration.NoMagasinRef,
                                                            ((int)Configuration._SpecificConfig.Options & (int)PrestaShopSyncOptions.NoEanAutoFromModeAndColor) > 0 ? "NULL" : "(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 1)",
                                                            sqlNoProduit),
                                                    row =>
                                                    {
                                                        var dataReader = row.DataReader;
                                                        // Rows are ordered by model, critmod and size order.
                                                        // A new no closes the previous product, which is
                                                        // rendered before a new InfoModele is built from
                                                        // this row.
                                                        if (currentModele == null || currentModele.No != ExtDataReader.GetString(dataReader, "no"))
                                                        {
                                                            if (currentModele != null) currentModele.Render(xmlOutput);
                                                            currentModele = new InfoModele(this, row.DataReader, args.photosManager);
                                                        }

                                                        // Every row, the first included, adds a variant. Its
                                                        // critmod is queued for the stock and promo passes
                                                        // whether or not the article is published.
                                                        currentModele.Add(dataReader);
                                                        critmodsToDo.Add(ExtDataReader.GetString(dataReader, "no_critmod"));
                                                        // Only published rows contribute the taxonomy ids
                                                        // forced into the later sections.
                                                        if (ExtDataReader.GetBoolean(dataReader, "published"))
                                                        {
                                                            manufacturers.Add(ExtDataReader.GetString(dataReader, "ma_no_marque"));
                                                            categories1.Add(ExtDataReader.GetString(dataReader, "cat1_no_categorie1"));
                                                            categories2.Add(ExtDataReader.GetString(dataReader, "cat2_no_categorie2"));
                                                            categories3.Add(ExtDataReader.GetString(dataReader, "cat3_no_categorie3"));
                                                            categories4.Add(ExtDataReader.GetString(dataReader, "cat4_no_categorie4"));
                                                            collections.Add(ExtDataReader.GetString(dataReader, "col_no_collection"));
                                                            saisons.Add(ExtDataReader.GetString(dataReader, "saison_no_saison"));
                                                            rayons.Add(ExtDataReader.GetString(dataReader, "ray_no_rayon"));
                                                            familles.Add(ExtDataReader.GetString(dataReader, "fam_no_famille"));
                                                            rfs.Add(ExtDataReader.GetString(dataReader, "rfs_no_sous_famille"));
                                                        }
                                                    });

                        // Renders the last product of the batch, which no following row closes.
                        if (currentModele != null) currentModele.Render(xmlOutput);
                        done += llmodeles.Count;
                    }
                }

                if (done > 0) args.ctx.Logs.Info("{0} modèles préparés", done);

                // Stock and promos use the critmods met here rather than their own checkpoints.
                // PrepareStock also writes the warehouses first.
                PrepareStock(args, critmodsToDo);
                PreparePromos(args, critmodsToDo);

                // Each taxonomy section writes its changed rows plus the ids collected above, even
                // when those did not change.
                PrepareManufacturer(args, manufacturers);
                PrepareCategorie(args, 1, categories1);
                PrepareCategorie(args, 2, categories2);
                PrepareCategorie(args, 3, categories3);
                PrepareCategorie(args, 4, categories4);
                PrepareCollections(args, collections);
                PrepareSaisons(args, saisons);
                PrepareRayons(args, rayons);
                PrepareFamilles(args, familles);
                PrepareRFS(args, rfs);

                // Only the checkpoint-driven run advances produits; a call with an explicit
                // product list leaves it.
                if (synchronizer != null)
                    synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes one &lt;manufacturer&gt; per brand whose brand or site row changed since the
        /// marques checkpoint, or which is listed in includeList. A brand is published when a
        /// published product uses it; otherwise it gets deleted="1". The name prefers the site
        /// label to the brand name. Photos are written and queued for upload only when the server
        /// accepts photos.
        /// </summary>
        private void PrepareManufacturer(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des marques"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("marques"), "m", "sim");
                var xmlOutput = args.xmlOutput;
                // An empty or missing includeList puts the single value 0 in the IN list, so the
                // SQL stays valid.
                args.ctx.SQLReader(string.Format(@"SELECT m.no_marque AS m_no_marque, m.nom AS m_nom, sim.libelle AS sim_libelle, sim.description,
                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sim.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos,
                                            m.no_marque IN ({2}) AS published
                            FROM marque AS m 
                                LEFT JOIN si_marque AS sim ON (sim.no_marque = m.no_marque AND sim.no_si_site = {1})
                            WHERE
                                {0} OR m.no_marque IN ({3})
                            ORDER BY sim.libelle, m.nom",
                                                  synchronizer.GetSQLWhere(),
                                                  Configuration.NoSite,
                                                  GetSQLPublishedProducts("modele.no_marque"),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("manufacturer");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "m_no_marque"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sim_libelle", "m_nom"));
                                                  xmlOutput.WriteElementString("description", ExtDataReader.GetString(dr, "description"));
                                                  if (Informations.accept_photos > 0)
                                                  {
                                                      xmlOutput.WriteElementString("photos", ExtDataReader.GetString(dr, "photos"));
                                                      args.photosManager.Add(ExtDataReader.GetString(dr, "photos"));
                                                  }
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes seasons as &lt;category type="season"&gt;, for rows changed since the saisons
        /// checkpoint or forced by includeList. A season is published when a published article uses
        /// it. Seasons have no site table, so the checkpoint follows t.t_lastmodif only, and
        /// neither photos nor a description are sent.
        /// </summary>
        private void PrepareSaisons(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des saisons"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("saisons"), "t");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format("SELECT t.no_saison, t.libelle, t.no_saison IN ({1}) AS published FROM saison AS t WHERE {0} OR t.no_saison IN ({2})",
                                                  synchronizer.GetSQLWhere(),
                                                  GetSQLPublishedProducts("critmod.no_saison"),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("category");
                                              xmlOutput.WriteAttributeString("type", "season");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "no_saison"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetString(dr, "libelle"));
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Same pattern as the seasons for collections, written as &lt;category
        /// type="collection"&gt; under the collections checkpoint.
        /// </summary>
        private void PrepareCollections(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des collections"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("collections"), "t");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format("SELECT t.no_collection, t.libelle, t.no_collection IN ({1}) AS published FROM collection AS t WHERE {0} OR t.no_collection IN ({2})",
                                                  synchronizer.GetSQLWhere(),
                                                  GetSQLPublishedProducts("critmod.no_collection"),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("category");
                                              xmlOutput.WriteAttributeString("type", "collection");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "no_collection"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetString(dr, "libelle"));
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes departments, the top of the family tree, as &lt;category type="ray"&gt;.
        /// Published ones carry the site label or base label, a description and, when accepted,
        /// photos.
        /// </summary>
        private void PrepareRayons(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des rayons de produits"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("rayons"), "r", "sir");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT r.no_rayon AS r_no_rayon, r.libelle AS r_libelle, sir.libelle AS sir_libelle, sir.description,
                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sir.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos,
                                            r.no_rayon IN ({2}) AS published
                            FROM rayon AS r 
                                LEFT JOIN si_rayon AS sir ON (sir.no_rayon = r.no_rayon AND sir.no_si_site = {1})
                            WHERE
                                {0} OR r.no_rayon IN ({3})
                            ORDER BY sir.libelle, r.libelle",
                                                  synchronizer.GetSQLWhere(),
                                                  Configuration.NoSite,
                                                  GetSQLPublishedProducts("rayon.no_rayon"),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("category");
                                              xmlOutput.WriteAttributeString("type", "ray");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "r_no_rayon"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sir_libelle", "r_libelle"));
                                                  xmlOutput.WriteElementString("description", ExtDataReader.GetString(dr, "description"));
                                                  if (Informations.accept_photos > 0)
                                                  {
                                                      xmlOutput.WriteElementString("photos", ExtDataReader.GetString(dr, "photos"));
                                                      args.photosManager.Add(ExtDataReader.GetString(dr, "photos"));
                                                  }
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes families as &lt;category type="family"&gt;. A published family nests its
        /// department as a child category before its own name.
        /// </summary>
        private void PrepareFamilles(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des familles de produits"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("familles"), "f", "sif");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT f.no_famille AS f_no_famille, f.libelle AS f_libelle, sif.libelle AS sif_libelle, 
                                            r.no_rayon AS r_no_rayon, r.libelle AS r_libelle, sir.libelle AS sir_libelle, 
                                            sif.description,
                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sif.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos,
                                            f.no_famille IN ({2}) AS published
                            FROM famille AS f
                                LEFT JOIN si_famille AS sif ON (sif.no_famille = f.no_famille AND sif.no_si_site = {1})
                                LEFT JOIN rayon AS r ON (r.no_rayon = f.no_rayon)
                                LEFT JOIN si_rayon AS sir ON (sir.no_rayon = r.no_rayon AND sir.no_si_site = {1})
                            WHERE
                                {0} OR f.no_famille IN ({3})
                            ORDER BY sif.libelle, f.libelle",

                                                  synchronizer.GetSQLWhere(),
                                                  Configuration.NoSite,
                                                  GetSQLPublishedProducts("famille.no_famille"),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("category");
                                              xmlOutput.WriteAttributeString("type", "family");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "f_no_famille"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteStartElement("category");
                                                  xmlOutput.WriteAttributeString("type", "ray");
                                                  xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "r_no_rayon"));
                                                  // le rayon parent porte son propre nom
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sir_libelle", "r_libelle"));
                                                  xmlOutput.WriteEndElement();

                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sif_libelle", "f_libelle"));
                                                  xmlOutput.WriteElementString("description", ExtDataReader.GetString(dr, "description"));
                                                  if (Informations.accept_photos > 0)
                                                  {
                                                      xmlOutput.WriteElementString("photos", ExtDataReader.GetString(dr, "photos"));
                                                      args.photosManager.Add(ExtDataReader.GetString(dr, "photos"));
                                                  }
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes sub-families as &lt;category type="rfs"&gt;, nesting the family, which in turn
        /// nests the department, each with its own name. The checkpoint follows the sub-family and
        /// its site row only, so renaming a parent alone does not resend its children.
        /// </summary>
        private void PrepareRFS(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des sous-familles de produits"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("rfs"), "rfs", "sirfs");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT rfs.no_sous_famille AS rfs_no_sous_famille, rfs.libelle AS rfs_libelle, sirfs.libelle AS sirfs_libelle, 
                                            f.no_famille AS f_no_famille, f.libelle AS f_libelle, sif.libelle AS sif_libelle, 
                                            r.no_rayon AS r_no_rayon, r.libelle AS r_libelle, sir.libelle AS sir_libelle, 
                                            sirfs.description,
                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sirfs.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos,
                                            rfs.no_sous_famille IN ({2}) AS published
                            FROM sous_famille AS rfs
                                LEFT JOIN si_sous_famille AS sirfs ON (sirfs.no_sous_famille = rfs.no_sous_famille AND sirfs.no_si_site = {1})
                                LEFT JOIN famille AS f ON (f.no_famille = rfs.no_famille)
                                LEFT JOIN si_famille AS sif ON (sif.no_famille = f.no_famille AND sif.no_si_site = {1})
                                LEFT JOIN rayon AS r ON (r.no_rayon = f.no_rayon)
                                LEFT JOIN si_rayon AS sir ON (sir.no_rayon = r.no_rayon AND sir.no_si_site = {1})
                            WHERE
                                {0} OR rfs.no_sous_famille IN ({3})
                            ORDER BY sirfs.libelle, rfs.libelle",

                                                  synchronizer.GetSQLWhere(),
                                                  Configuration.NoSite,
                                                  GetSQLPublishedProducts("modele.no_sous_famille"),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("category");
                                              xmlOutput.WriteAttributeString("type", "rfs");
                                              xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "rfs_no_sous_famille"));
                                              if (ExtDataReader.GetBoolean(dr, "published"))
                                              {
                                                  xmlOutput.WriteStartElement("category");
                                                  xmlOutput.WriteAttributeString("type", "family");
                                                  xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "f_no_famille"));

                                                  xmlOutput.WriteStartElement("category");
                                                  xmlOutput.WriteAttributeString("type", "ray");
                                                  xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "r_no_rayon"));
                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sir_libelle", "r_libelle"));
                                                  xmlOutput.WriteEndElement();

                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sif_libelle", "f_libelle"));
                                                  xmlOutput.WriteEndElement();

                                                  xmlOutput.WriteElementString("name", ExtDataReader.GetFirstNonEmpty(dr, "sirfs_libelle", "rfs_libelle"));
                                                  xmlOutput.WriteElementString("description", ExtDataReader.GetString(dr, "description"));
                                                  if (Informations.accept_photos > 0)
                                                  {
                                                      xmlOutput.WriteElementString("photos", ExtDataReader.GetString(dr, "photos"));
                                                      args.photosManager.Add(ExtDataReader.GetString(dr, "photos"));
                                                  }
                                              }
                                              else
                                              {
                                                  xmlOutput.WriteAttributeString("deleted", "1");
                                              }
                                              xmlOutput.WriteEndElement();
                                          });

                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes level 1 to 4 categories (tables categorie1 to categorie4) as &lt;category
        /// type="cN"&gt;. Rows with no label at all are skipped, even when they would be sent as
        /// deleted. Published ones carry name, summary as meta, description and photos.
        /// </summary>
        private void PrepareCategorie(ExecuteOnStreamArgs args, int noCategory, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des catégories {0}", noCategory))
            {
                var eltName = "categorie" + noCategory;
                var synchronizer = new Syncer(args.ctx, GetSyncInfo(eltName), "c", "sic");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT c.no_{0} AS c_no, c.libelle AS c_libelle, sic.libelle AS sic_libelle, sic.description AS sic_description, sic.summary AS sic_summary, 
                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sic.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos,
                                            c.no_{0} IN ({3}) AS published
                            FROM {0} AS c
                                LEFT JOIN si_{0} AS sic ON (sic.no_{0} = c.no_{0} AND sic.no_si_site = {1})
                            WHERE
                                {2} OR c.no_{0} IN ({4})
                            ",
                                                  eltName,
                                                  Configuration.NoSite,
                                                  synchronizer.GetSQLWhere(),
                                                  GetSQLPublishedProducts("modele.no_" + eltName),
                                                  includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              string txt = ExtDataReader.GetFirstNonEmpty(dr, "sic_libelle", "c_libelle");
                                              if (txt != "" && txt != null)
                                              {
                                                  xmlOutput.WriteStartElement("category");
                                                  xmlOutput.WriteAttributeString("type", "c" + noCategory);
                                                  xmlOutput.WriteAttributeString("ref", ExtDataReader.GetString(dr, "c_no"));
                                                  if (ExtDataReader.GetBoolean(dr, "published"))
                                                  {
                                                      xmlOutput.WriteElementString("name", txt);
                                                      xmlOutput.WriteElementString("meta", ExtDataReader.GetString(dr, "sic_summary"));
                                                      xmlOutput.WriteElementString("description", ExtDataReader.GetString(dr, "sic_description"));
                                                      if (Informations.accept_photos > 0)
                                                      {
                                                          xmlOutput.WriteElementString("photos", ExtDataReader.GetString(dr, "photos"));
                                                          args.photosManager.Add(ExtDataReader.GetString(dr, "photos"));
                                                      }
                                                  }
                                                  else
                                                  {
                                                      xmlOutput.WriteAttributeString("deleted", "1");
                                                  }
                                                  xmlOutput.WriteEndElement();
                                              }
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Runs only with the SyncPromos option. For each critmod, it exports the markdown levels
        /// of each store promotion as percentage discounts on the published articles of the
        /// reference store. Without a list, the critmods come from price, store or header rows
        /// changed since the promos checkpoint.
        /// </summary>
        private void PreparePromos(ExecuteOnStreamArgs args, IEnumerable<string> critmods = null)
        {
            if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SyncPromos) == 0) return;

            using (args.ctx.Logs.Do("Préparation des informations de promotions"))
            {
                var xmlOutput = args.xmlOutput;
                Syncer synchronizer = null;
                HashSet<string> hsCritmods;

                if (critmods == null)
                {
                    hsCritmods = new HashSet<string>();
                    // The checkpoint follows the price, store promotion and promotion header rows
                    // together.
                    synchronizer = new Syncer(args.ctx, GetSyncInfo("promos"), "sp", "sm", "se");
                    foreach (var critmod in args.ctx.SqlQueryListString(string.Format(@"SELECT a.no_critmod 
                            FROM soldeprix AS sp
                                LEFT JOIN article AS a ON (a.no_article = sp.no_article)
                                LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)                            
                            WHERE {0}", synchronizer.GetSQLWhere())))
                    {
                        hsCritmods.Add(critmod);
                    }
                }
                else
                {
                    hsCritmods = new HashSet<string>(critmods);
                }

                var lsCritmods = new Queue<string>(hsCritmods);
                hsCritmods = null;

                var done = 0;
                var total = lsCritmods.Count;

                while (lsCritmods.Count > 0)
                {
                    // total is above zero inside the loop, so the percentage never divides by
                    // zero.
                    args.ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, (done * 100) / total);

                    var llcritmods = new List<string>();
                    while (llcritmods.Count < QueueIterationCount && lsCritmods.Count > 0)
                    {
                        llcritmods.Add(lsCritmods.Dequeue());
                    }

                    if (llcritmods.Count > 0)
                    {
                        // One InfoPromoProduct per critmod, collecting every row of that critmod
                        // in the batch.
                        var discounts = new Dictionary<string, InfoPromoProduct>();
                        // active requires an internet promotion with an empty code and no
                        // quarantine on the header, store or price row. Inactive discounts are
                        // sent with deleted="1".
                        args.ctx.SQLReader(string.Format(@"SELECT 
                                sm.no_soldemagasin, 
                                art.no_critmod,
                                sp.no_article, 
                                (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 0) AS ref,
                                {3} AS ean13,
                                mo.no_groupe_taxe AS mo_taxes,
                                sm.date1, sm.date2, sm.date3, sm.date4, sm.date5, sm.date6, sm.date_fin AS date7, 
                                sp.p1, sp.pvs1, sp.p2, sp.pvs2, sp.p3, sp.pvs3, sp.p4, sp.pvs4, sp.p5, sp.pvs5, sp.p6, sp.pvs6, 
                                se.promotion, se.ndemarque,
                                se.libelle,
                                (se.internet AND se.code = '' AND se.quarantaine = 0 AND sm.quarantaine = 0 AND sp.quarantaine = 0) AS active
                            FROM soldeprix AS sp
                                LEFT JOIN article AS art ON (art.no_article = sp.no_article)
                                LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)                             
                                LEFT JOIN critmod AS c ON (c.no_critmod = art.no_critmod)
                                LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele)
                            WHERE                                 
                                art.no_critmod IN ({0}) AND sm.no_magasin = {1} AND sp.no_article IN ({2})
                            ORDER BY sm.no_soldemagasin, art.no_critmod, sp.no_article",
                                                           StringSQL.GenerationIN(llcritmods),
                                                           Configuration.NoMagasinRef,
                                                           GetSQLPublishedProducts("article.no_article"),
                                                           ((int)Configuration._SpecificConfig.Options & (int)PrestaShopSyncOptions.NoEanAutoFromModeAndColor) > 0 ? "NULL" : "(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 1)"),
                                           row =>
                                           {
                                               IDataReader dr = row.DataReader;
                                               string noCritmod = ExtDataReader.GetString(dr, "no_critmod");
                                               if (!discounts.ContainsKey(noCritmod))
                                               {
                                                   discounts.Add(noCritmod, new InfoPromoProduct(args.ctx, this, dr));
                                               }
                                               discounts[noCritmod].Add(args.ctx, this, dr);
                                           });

                        foreach (var discount in discounts.Values)
                        {
                            discount.Render(xmlOutput);
                        }
                        done += llcritmods.Count;
                    }
                }

                if (done > 0) args.ctx.Logs.Info("{0} prix promotionnels préparés", done);

                if (synchronizer != null)
                    synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes the address of each stock store in NosMagasinStock whose store row changed since
        /// the warehouses checkpoint. Nothing is sent as deleted here.
        /// </summary>
        private void PrepareWarehouse(ExecuteOnStreamArgs args)
        {
            using (args.ctx.Logs.Do("Préparation des informations des entrepôts"))
            {
                var synchronizer = new Syncer(args.ctx, GetSyncInfo("warehouses"), "m");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT m.code_magasin AS m_code, m.nom AS m_nom,
                                m.adresse1 AS address1, m.adresse2 AS address2, m.code_postal AS postcode, m.ville AS city, p.pays AS country, 
                                m.tel1 AS phone, m.tel2 AS phone_mobile
                            FROM magasin AS m                                
                                LEFT JOIN pays AS p ON (p.no_pays = m.no_pays)
                            WHERE
                                {0} AND m.no_magasin IN ({1}) 
                            ORDER BY m.code_magasin",
                                                  synchronizer.GetSQLWhere(),
                                                  StringSQL.GenerationIN(Configuration.NosMagasinStock)),
                                          row =>
                                          {
                                              IDataReader dr = row.DataReader;
                                              xmlOutput.WriteStartElement("warehouse");
                                              xmlOutput.WriteAttributeString("code", ExtDataReader.GetString(dr, "m_code"));
                                              xmlOutput.WriteElementString("name", ExtDataReader.GetString(dr, "m_nom"));
                                              xmlOutput.WriteElementString("address1", ExtDataReader.GetString(dr, "address1"));
                                              xmlOutput.WriteElementString("address2", ExtDataReader.GetString(dr, "address2"));
                                              xmlOutput.WriteElementString("postcode", ExtDataReader.GetString(dr, "postcode"));
                                              xmlOutput.WriteElementString("city", ExtDataReader.GetString(dr, "city"));
                                              xmlOutput.WriteElementString("country", ExtDataReader.GetString(dr, "country"));
                                              xmlOutput.WriteElementString("phone", ExtDataReader.GetString(dr, "phone"));
                                              xmlOutput.WriteElementString("phone_mobile", ExtDataReader.GetString(dr, "phone_mobile"));
                                              xmlOutput.WriteEndElement();
                                          });
                synchronizer.Commit();
            }
        }

        /// <summary>
        /// Writes the warehouses first, then one &lt;stock&gt; per critmod and size, with the
        /// quantity per stock store and the reference store's prices. Critmods already in StockDone
        /// are skipped, and every critmod of this call is added to it at the end. Without a list,
        /// the critmods come from articles changed since the stocks checkpoint.
        /// </summary>
        private void PrepareStock(ExecuteOnStreamArgs args, IEnumerable<string> critmods = null)
        {
            PrepareWarehouse(args);

            using (args.ctx.Logs.Do("Préparation des informations de stock"))
            {
                var xmlOutput = args.xmlOutput;
                Syncer synchronizer = null;
                HashSet<string> hsCritmods;

                if (critmods == null)
                {
                    hsCritmods = new HashSet<string>();
                    synchronizer = new Syncer(args.ctx, GetSyncInfo("stocks"), "article");
                    // Change detection covers article rows of any store, not only the stock
                    // stores.
                    foreach (var critmod in args.ctx.SqlQueryListString(string.Format("SELECT no_critmod FROM article WHERE {0}", synchronizer.GetSQLWhere())))
                    {
                        hsCritmods.Add(critmod);
                    }
                }
                else
                {
                    hsCritmods = new HashSet<string>(critmods);
                }

                var lsCritmods = new Queue<string>(hsCritmods);
                LoadTauxTVA(args.ctx);

                var done = 0;
                var total = lsCritmods.Count;

                while (lsCritmods.Count > 0)
                {
                    args.ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, (done * 100) / total);

                    var llcritmods = new List<string>();
                    while (llcritmods.Count < QueueIterationCount && lsCritmods.Count > 0)
                    {
                        var critmod = lsCritmods.Dequeue();
                        // Skipped critmods still count in done below, since done adds the batch
                        // size before filtering.
                        if (!args.StockDone.Contains(critmod))
                        {
                            llcritmods.Add(critmod);
                        }
                    }

                    if (llcritmods.Count > 0)
                    {
                        InfoStock currentStock = null;
                        // The quantity is stock minus qrev. Only stock stores, non-quarantined
                        // articles and stores, and real sizes are read.
                        args.ctx.SQLReader(string.Format(@"SELECT 
                                article.no_critmod, 
                                article.no_libtaille,
                                (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = article.no_critmod AND icc.no_libtaille = article.no_libtaille AND ic.type = 0) AS ref,
                                {3} AS ean13,
                                m.code_magasin, 
                                article.stock - article.qrev AS qte,
                                article.pva, article.paht, mo.no_groupe_taxe AS mo_taxes
                            FROM article AS article
                                LEFT JOIN magasin AS m ON (m.no_magasin = article.no_magasin)
                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = article.no_libtaille)
                                LEFT JOIN critmod AS c ON (c.no_critmod = article.no_critmod)
                                LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {2})
                                LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele)
                            WHERE 
                                article.no_magasin IN ({1}) AND
                                article.quarantaine = 0 AND m.quarantaine = 0 AND lt.quarantaine = 0 AND lt.libelle <> '.' AND lt.libelle <> '' AND 
                                article.no_critmod IN ({0})
                            ORDER BY article.no_critmod, article.no_libtaille, article.no_magasin",
                                                           StringSQL.GenerationIN(llcritmods),
                                                           StringSQL.GenerationIN(Configuration.NosMagasinStock),
                                                           Configuration.NoSite,
                                                           ((int)Configuration._SpecificConfig.Options & (int)PrestaShopSyncOptions.NoEanAutoFromModeAndColor) > 0 ? "NULL" : "(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = article.no_critmod AND icc.no_libtaille = article.no_libtaille AND ic.type = 1)"),
                                           row =>
                                           {
                                               IDataReader dr = row.DataReader;
                                               // Rows are ordered by critmod, size and store. A new
                                               // critmod and size pair renders the previous entry.
                                               if (currentStock == null || currentStock.NoCritmod != ExtDataReader.GetString(dr, "no_critmod") || currentStock.NoLibTaille != ExtDataReader.GetString(dr, "no_libtaille"))
                                               {
                                                   if (currentStock != null) currentStock.Render(this, xmlOutput);
                                                   currentStock = new InfoStock(dr);
                                               }
                                               currentStock.Add(this, dr);
                                           });

                        if (currentStock != null) currentStock.Render(this, xmlOutput);
                        done += llcritmods.Count;
                    }
                }

                if (done > 0) args.ctx.Logs.Info("{0} articles préparés", done);

                if (synchronizer != null)
                    synchronizer.Commit();

                // hsCritmods is still set here, unlike in the other batch loops, so the whole
                // input set is marked done, skipped critmods included.
                foreach (var critmod in hsCritmods)
                {
                    args.StockDone.Add(critmod);
                }
            }
        }

        #endregion

        #region Objets de rendu

        /// <summary>
        /// Base for renderable items identified by No; IsAlreadyInList relies on it to avoid
        /// duplicates.
        /// </summary>
        private abstract class InfoNoRenderer
        {
            public string No;
            public abstract void Render(XmlWriter xmlOutput);
        }

        /// <summary>
        /// One variant level value (lvl1 to lvl4): its number, label, optional generic name and
        /// colour code.
        /// </summary>
        private class InfoNiveau
        {
            public string Elt;
            public string No;
            public string Libelle;
            public string GenericName;
            public string Couleur;

            public InfoNiveau(string elt, string no, string libelle, string generic_name, string color)
            {
                Elt = elt;
                No = no;
                Libelle = libelle;
                GenericName = generic_name;
                Couleur = color;
            }

            /// <summary>
            /// Writes &lt;lvlN color=...&gt;label&lt;/lvlN&gt; and, when a generic name exists, a
            /// &lt;g_lvlN&gt; element with the same colour. Nothing is written when the label is
            /// empty.
            /// </summary>
            public void Render(XmlWriter xmlOutput)
            {
                if (Libelle == null || Libelle == "") return;

                xmlOutput.WriteStartElement(Elt);
                if (Couleur != null && Couleur != "")
                {
                    xmlOutput.WriteAttributeString("color", Couleur);
                }
                xmlOutput.WriteString(Libelle);
                xmlOutput.WriteEndElement();

                if (GenericName != "" && GenericName != null)
                {
                    xmlOutput.WriteStartElement("g_" + Elt);
                    if (Couleur != null && Couleur != "")
                    {
                        xmlOutput.WriteAttributeString("color", Couleur);
                    }
                    xmlOutput.WriteString(GenericName);
                    xmlOutput.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Category reference inside a product, optionally nested in its parent category.
        /// </summary>
        private class InfoCategory : InfoNoRenderer
        {
            public InfoCategory Parent;
            public string Elt;
            public string Libelle;
            public bool Deleted;

            public InfoCategory(string elt, string no, string libelle, InfoCategory parent = null, bool deleted = false)
            {
                Elt = elt;
                No = no;
                Libelle = libelle;
                Parent = parent;
                Deleted = deleted;
            }

            /// <summary>
            /// The parent is rendered inside this element, before the name. So the chain rfs,
            /// family, ray comes out as nested &lt;category&gt; elements, each closing with its own
            /// name. An empty label returns before anything is written, so its parents are not
            /// written either.
            /// </summary>
            public override void Render(XmlWriter xmlOutput)
            {
                if (Libelle == null || Libelle == "") return;

                xmlOutput.WriteStartElement("category");
                xmlOutput.WriteAttributeString("type", Elt);
                xmlOutput.WriteAttributeString("ref", No);
                if (Deleted)
                {
                    xmlOutput.WriteAttributeString("deleted", "1");
                }
                if (Parent != null)
                {
                    Parent.Render(xmlOutput);
                }
                if (!Deleted)
                {
                    xmlOutput.WriteElementString("name", Libelle);
                }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Reference with an optional parent. It is used for the brand, with the label as text, and
        /// for theme tags, with a grouptag parent and &lt;name&gt; children.
        /// </summary>
        private class InfoRefLib : InfoNoRenderer
        {
            public InfoRefLib Parent;
            public string Elt;
            public string Libelle;
            public bool DisplayNameTag;
            public bool Deleted;

            public InfoRefLib(string elt, string no, string libelle, InfoRefLib parent = null, bool displayNameTag = false)
            {
                Elt = elt;
                No = no;
                Libelle = libelle;
                Parent = parent;
                DisplayNameTag = displayNameTag;
            }

            /// <summary>
            /// With a parent, the parent is nested first and the label goes into &lt;name&gt;.
            /// Without one, the label is written as &lt;name&gt; or as plain text, as
            /// DisplayNameTag says. Deleted items keep their ref and the deleted flag but no label.
            /// </summary>
            public override void Render(XmlWriter xmlOutput)
            {
                if (Libelle == null || Libelle == "") return;

                xmlOutput.WriteStartElement(Elt);
                xmlOutput.WriteAttributeString("ref", No);
                if (Deleted)
                {
                    xmlOutput.WriteAttributeString("deleted", "1");
                }
                if (Parent != null)
                {
                    Parent.Render(xmlOutput);
                    if (!Deleted)
                    {
                        xmlOutput.WriteElementString("name", Libelle);
                    }
                }
                else if (!Deleted)
                {
                    if (DisplayNameTag)
                    {
                        xmlOutput.WriteElementString("name", Libelle);
                    }
                    else
                    {
                        xmlOutput.WriteString(Libelle);
                    }
                }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// One article row (critmod and size) of a product.
        /// </summary>
        private class InfoDeclinaison
        {
            public string Reference;
            public string Ean;
            public string Taille;
            public int TailleOrdre;
            public decimal PA;
            public decimal PVA;
            public string PhotosList;
            public bool Published;
            public InfoNiveau[] Niveaux = new InfoNiveau[4];

            /// <summary>
            /// Unpublished variants keep only sku and ean. Their Niveaux stay null, which is fine
            /// because Render reads them only when published.
            /// </summary>
            public InfoDeclinaison(LinkApi lnkApi, IDataReader data, PhotosManager photoManager)
            {
                Published = ExtDataReader.GetBoolean(data, "published");
                Reference = ExtDataReader.GetString(data, "ref");
                Ean = ExtDataReader.GetString(data, "ean13");
                if (Published)
                {
                    Taille = ExtDataReader.GetString(data, "lt_libelle").ToUpper();
                    TailleOrdre = ExtDataReader.GetInt32(data, "lt_ordre");
                    for (int i = 1; i <= 4; i++)
                    {
                        string prefix = "niv" + i + "_";
                        Niveaux[i - 1] = new InfoNiveau("lvl" + i,
                                                        ExtDataReader.GetString(data, prefix + "no_niveau" + i),
                                                        FormatString.UcFirst(ExtDataReader.GetFirstNonEmpty(data, "si" + prefix + "libelle", prefix + "libelle")),
                                                        FormatString.UcFirst(ExtDataReader.GetString(data, "si" + prefix + "generic_name")),
                                                        ExtDataReader.GetString(data, "si" + prefix + "code_couleur"));
                    }

                    // The purchase price is read only with the SyncPrixAchat option.
                    if (((int)lnkApi.Configuration._SpecificConfig.Options & (int)PrestaShopSyncOptions.SyncPrixAchat) > 0)
                    {
                        PA = ExtDataReader.GetDecimal(data, "art_paht");
                    }
                    if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0)
                    {
                        // PVA is the tax-excluded price: pva 12.00 with rate 0.20 gives 10.00.
                        PVA = ExtDataReader.GetDecimal(data, "art_pva") / (1.0m + lnkApi.GetTauxTVA(ExtDataReader.GetString(data, "mo_taxes")));
                    }
                    if (lnkApi._Informations.accept_photos > 0)
                    {
                        PhotosList = ExtDataReader.GetString(data, "photos");
                        photoManager.Add(PhotosList);
                    }
                }
            }

            /// <summary>
            /// Writes &lt;article sku ean&gt;. Published variants list the levels selected by
            /// useNiveaux, skipping the number 16384, then the size with its order, the prices
            /// above zero and the photos. Other variants get deleted="1".
            /// </summary>
            public void Render(bool[] useNiveaux, XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("article");
                xmlOutput.WriteAttributeString("sku", Reference);
                if (Ean != null && Ean != "")
                {
                    xmlOutput.WriteAttributeString("ean", Ean);
                }
                if (Published)
                {
                    for (int i = 0; i < useNiveaux.Length; i++)
                    {
                        if (useNiveaux[i] && Niveaux[i].No != "16384")
                        {
                            Niveaux[i].Render(xmlOutput);
                        }
                    }

                    xmlOutput.WriteStartElement("size");
                    xmlOutput.WriteAttributeString("position", TailleOrdre.ToString());
                    xmlOutput.WriteString(Taille);
                    xmlOutput.WriteEndElement();

                    if (PA > 0)
                    {
                        xmlOutput.WriteElementString("wp", String.Format(CultureInfo.InvariantCulture, "{0:F2}", PA));
                    }
                    if (PVA > 0)
                    {
                        xmlOutput.WriteElementString("sp", String.Format(CultureInfo.InvariantCulture, "{0:F2}", PVA));
                    }
                    xmlOutput.WriteElementString("photos", PhotosList);
                }
                else
                {
                    xmlOutput.WriteAttributeString("deleted", "1");
                }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Collects the rows of one product: product-wide data from the first row, and one
        /// InfoDeclinaison per row.
        /// </summary>
        private class InfoModele
        {
            private LinkApi LnkApi;
            private PhotosManager PhotoManager;

            public string No;
            public string NoModele;
            public TypeModeles TypeModele;
            public string CodeModele;
            public string Libelle;
            public InfoRefLib Marque;
            public int[] Volume;
            public int Poids;
            public string NoGroupeTaxes;
            public string CodePaysTaxes;
            public decimal TauxTaxe;
            public decimal Ecotaxe;
            public string MetaDescription;
            public string Description;

            public List<InfoCategory> Categories = new List<InfoCategory>();
            public List<InfoCategory> Collections = new List<InfoCategory>();
            public List<InfoCategory> Saisons = new List<InfoCategory>();
            public List<InfoRefLib> Themes = new List<InfoRefLib>();
            public List<InfoDeclinaison> Declinaisons = new List<InfoDeclinaison>();

            private static bool IsAlreadyInList(IEnumerable<InfoNoRenderer> list, string no)
            {
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        if (item.No == no) return true;
                    }
                }
                return false;
            }

            internal InfoModele(LinkApi lnkApi, IDataReader data, PhotosManager photoManager)
            {
                LnkApi = lnkApi;
                PhotoManager = photoManager;

                No = ExtDataReader.GetString(data, "no");
                NoModele = ExtDataReader.GetString(data, "mo_no_modele");
                CodeModele = ExtDataReader.GetString(data, "mo_code_modele");
                Libelle = ExtDataReader.GetFirstNonEmpty(data, "simo_libelle", "mo_libelle", "mo_code_modele");

                // With a _ModeleDefinition, each listed level's label (site label first) is
                // appended to the code: ABC with the level label Red gives 'ABC - Red'.
                if (lnkApi.Configuration._SpecificConfig._ModeleDefinition != null && lnkApi.Configuration._SpecificConfig._ModeleDefinition.Length > 0)
                {
                    foreach (var idx in lnkApi.Configuration._SpecificConfig._ModeleDefinition)
                    {
                        string niveau = ExtDataReader.GetFirstNonEmpty(data, "siniv" + idx + "_libelle", "niv" + idx + "_libelle");
                        if (niveau != null && niveau.Trim() != "")
                        {
                            CodeModele = CodeModele + " - " + niveau.Trim();
                        }
                    }
                }

                // Brand rendered as plain text inside <manufacturer ref=...>, since no name tag is
                // requested.
                Marque = new InfoRefLib("manufacturer", ExtDataReader.GetString(data, "ma_no_marque"), ExtDataReader.GetFirstNonEmpty(data, "sima_libelle", "ma_nom"));

                Categories.Add(new InfoCategory("c1", ExtDataReader.GetString(data, "cat1_no_categorie1"), ExtDataReader.GetFirstNonEmpty(data, "sicat1_libelle", "cat1_libelle")));
                Categories.Add(new InfoCategory("c2", ExtDataReader.GetString(data, "cat2_no_categorie2"), ExtDataReader.GetFirstNonEmpty(data, "sicat2_libelle", "cat2_libelle")));
                Categories.Add(new InfoCategory("c3", ExtDataReader.GetString(data, "cat3_no_categorie3"), ExtDataReader.GetFirstNonEmpty(data, "sicat3_libelle", "cat3_libelle")));
                Categories.Add(new InfoCategory("c4", ExtDataReader.GetString(data, "cat4_no_categorie4"), ExtDataReader.GetFirstNonEmpty(data, "sicat4_libelle", "cat4_libelle")));
                // Sub-family category chained to its family and department, matching the nesting
                // of PrepareRFS.
                Categories.Add(new InfoCategory("rfs", ExtDataReader.GetString(data, "rfs_no_sous_famille"), ExtDataReader.GetFirstNonEmpty(data, "sirfs_libelle", "rfs_libelle"),
                                   new InfoCategory("family", ExtDataReader.GetString(data, "fam_no_famille"), ExtDataReader.GetFirstNonEmpty(data, "sifam_libelle", "fam_libelle"),
                                       new InfoCategory("ray", ExtDataReader.GetString(data, "ray_no_rayon"), ExtDataReader.GetFirstNonEmpty(data, "siray_libelle", "ray_libelle")))));

                // The theme string is split into records on ¤ and into fields on ;. Field 0 is the
                // theme number, fields 2 and 3 its base and site labels, and fields 4 to 6 the
                // group number, quarantine flag and label. Records without exactly seven fields
                // are dropped.
                string themes = ExtDataReader.GetString(data, "themes");
                if (themes != null)
                {
                    foreach (var theme in themes.Split('¤'))
                    {
                        string[] parts = theme.Split(';');
                        if (parts.Length == 7)
                        {
                            var groupTag = new InfoRefLib("grouptag", parts[4], parts[6], null, true);
                            // A group whose quarantine flag is not "0" is rendered as deleted
                            // inside its tag.
                            groupTag.Deleted = parts[5] != "0";
                            Themes.Add(new InfoRefLib("tag", parts[0], FormatString.PremiereChaineNonVide(parts[3], parts[2]), groupTag, true));
                        }
                    }
                }

                // Volume is read as an int[] column; any other type leaves it null and no
                // dimensions are sent.
                Volume = ExtDataReader.GetValue(data, "mo_volume") as int[];
                if (ExtDataReader.GetValue(data, "mo_poids") != null)
                {
                    Poids = ExtDataReader.GetInt32(data, "mo_poids");
                }

                CodePaysTaxes = lnkApi.Configuration.PaysMagRefISOCode;
                string noGroupeTaxe = ExtDataReader.GetString(data, "mo_taxes");
                // Tax rule id mapped for the shop from the model's tax group. TauxTaxe is the
                // cached rate in percent, so 0.20 gives 20.
                NoGroupeTaxes = lnkApi.Configuration._SpecificConfig.GetGroupeTaxeOnPrestaShop(Convert.ToInt64(noGroupeTaxe), false);
                TauxTaxe = lnkApi.GetTauxTVA(noGroupeTaxe) * 100m;
                Ecotaxe = ExtDataReader.GetDecimal(data, "mo_ecotaxeht");
                MetaDescription = ExtDataReader.GetString(data, "simo_summary");
                Description = ExtDataReader.GetString(data, "simo_description");
                TypeModele = (TypeModeles)ExtDataReader.GetInt32(data, "mo_flag");
            }

            /// <summary>
            /// Adds the row's collection and season once each, by number, and always a new variant.
            /// </summary>
            public void Add(IDataReader data)
            {
                if (!IsAlreadyInList(Collections, ExtDataReader.GetString(data, "col_no_collection")))
                {
                    Collections.Add(new InfoCategory("collection", ExtDataReader.GetString(data, "col_no_collection"), ExtDataReader.GetFirstNonEmpty(data, "col_libelle")));
                }
                if (!IsAlreadyInList(Saisons, ExtDataReader.GetString(data, "saison_no_saison")))
                {
                    Saisons.Add(new InfoCategory("season", ExtDataReader.GetString(data, "saison_no_saison"), ExtDataReader.GetFirstNonEmpty(data, "saison_libelle")));
                }
                Declinaisons.Add(new InfoDeclinaison(LnkApi, data, PhotoManager));
            }

            /// <summary>
            /// The product is published when any variant is. Otherwise only
            /// &lt;product&gt;&lt;articles&gt; with deleted articles is written, and useNiveaux
            /// stays null, which is fine because unpublished variants do not read it.
            /// </summary>
            public void Render(XmlWriter xmlOutput)
            {
                bool published = false;
                foreach (var declinaison in Declinaisons)
                {
                    published |= declinaison.Published;
                }

                bool[] useNiveaux = null;

                xmlOutput.WriteStartElement("product");
                if (published)
                {
                    xmlOutput.WriteAttributeString("group", NoModele);
                    xmlOutput.WriteElementString("reference", CodeModele.ToUpper());
                    xmlOutput.WriteElementString("name", Libelle);
                    // A model whose flag has the Service bit gets a type element.
                    if (((int)TypeModele & (int)TypeModeles.Service) > 0)
                    {
                        xmlOutput.WriteElementString("type", "service");
                    }

                    Marque.Render(xmlOutput);

                    foreach (var category in Categories)
                    {
                        category.Render(xmlOutput);
                    }
                    foreach (var saison in Saisons)
                    {
                        saison.Render(xmlOutput);
                    }
                    foreach (var collection in Collections)
                    {
                        collection.Render(xmlOutput);
                    }
                    foreach (var theme in Themes)
                    {
                        theme.Render(xmlOutput);
                    }

                    // Dimensions are divided by 10 and sent as width from Volume[1], height from
                    // Volume[2] and depth from Volume[0]; the weight is divided by 1000. All
                    // numbers use the invariant culture with two decimals.
                    if (Volume != null)
                    {
                        if (Volume[0] != 0 || Volume[1] != 0 || Volume[2] != 0)
                        {
                            xmlOutput.WriteElementString("width", String.Format(CultureInfo.InvariantCulture, "{0:F2}", Volume[1] / 10m));
                            xmlOutput.WriteElementString("height", String.Format(CultureInfo.InvariantCulture, "{0:F2}", Volume[2] / 10m));
                            xmlOutput.WriteElementString("depth", String.Format(CultureInfo.InvariantCulture, "{0:F2}", Volume[0] / 10m));
                        }
                    }
                    if (Poids != 0)
                    {
                        xmlOutput.WriteElementString("weight", String.Format(CultureInfo.InvariantCulture, "{0:F2}", Poids / 1000m));
                    }

                    // VAT element: country code as an attribute, the rule when mapped, and the
                    // rate in percent as text.
                    xmlOutput.WriteStartElement("vat");
                    xmlOutput.WriteAttributeString("country", CodePaysTaxes);
                    if (NoGroupeTaxes != "" && NoGroupeTaxes != null)
                    {
                        xmlOutput.WriteAttributeString("rule", NoGroupeTaxes);
                    }
                    xmlOutput.WriteString(String.Format(CultureInfo.InvariantCulture, "{0:F2}", TauxTaxe));
                    xmlOutput.WriteEndElement();

                    xmlOutput.WriteElementString("ecotax", String.Format(CultureInfo.InvariantCulture, "{0:F2}", Ecotaxe));
                    xmlOutput.WriteElementString("meta", MetaDescription);
                    xmlOutput.WriteElementString("description", Description);

                    // Level usage is decided from published variants only, each giving one row of
                    // four level numbers plus the size.
                    var levels = new List<string[]>();
                    foreach (var declinaison in Declinaisons)
                    {
                        if (declinaison.Published)
                        {
                            levels.Add(new[] { declinaison.Niveaux[0].No, declinaison.Niveaux[1].No, declinaison.Niveaux[2].No, declinaison.Niveaux[3].No, declinaison.Taille });
                        }
                    }
                    useNiveaux = LnkApi.LevelsUses(levels);
                }

                xmlOutput.WriteStartElement("articles");
                foreach (var declinaison in Declinaisons)
                {
                    declinaison.Render(useNiveaux, xmlOutput);
                }
                xmlOutput.WriteEndElement();

                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// One article's discount at one markdown level.
        /// </summary>
        private class InfoPromoArticle
        {
            public string Reference;
            public string Ean;
            public decimal Prix;
            public decimal Pourcentage;
            public bool Active;

            public InfoPromoArticle(ContexteMetier ctx, LinkApi lnkApi, IDataReader data, int demarque)
            {
                Active = ExtDataReader.GetBoolean(data, "active");
                Reference = ExtDataReader.GetString(data, "ref");
                Ean = ExtDataReader.GetString(data, "ean13");
                Prix = ExtDataReader.GetDecimal(data, "pvs" + demarque) / (1.0m + lnkApi.GetTauxTVA(ExtDataReader.GetString(data, "mo_taxes")));
                // The percentage is p<level> × 100, so 0.30 is sent as 30.00.
                Pourcentage = ExtDataReader.GetDecimal(data, "p" + demarque) * 100m;
            }

            /// <summary>
            /// The discount is written as text unless inactive, in which case only the deleted flag
            /// is written.
            /// </summary>
            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("discount");
                xmlOutput.WriteAttributeString("sku", Reference);
                if (Ean != null && Ean != "")
                {
                    xmlOutput.WriteAttributeString("ean", Ean);
                }
                if (!Active)
                {
                    xmlOutput.WriteAttributeString("deleted", "1");
                }
                else
                {
                    xmlOutput.WriteString(String.Format(CultureInfo.InvariantCulture, "{0:F2}", Pourcentage));
                }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// One markdown level of one store promotion: its label, its time window, and whether it is
        /// a sale (promotion flag false).
        /// </summary>
        private class InfoPromo
        {
            public string Libelle;
            public DateTime From;
            public DateTime To;
            public bool Solde;
            public List<InfoPromoArticle> Articles = new List<InfoPromoArticle>();

            /// <summary>
            /// The window runs from date&lt;level&gt; to the end of the next level's start day
            /// (that date plus one day minus one second). When the level is 6, or the next date is
            /// missing or before the year 2000, it ends at the end of date_fin's day instead. Sales
            /// shift From by 8 hours, and To also when it comes from the next level. Example: level
            /// 1 of a sale with date1 D and date2 E runs from D + 8 h to E + 1 day − 1 s + 8 h.
            /// </summary>
            public InfoPromo(ContexteMetier ctx, LinkApi lnkApi, IDataReader data, int demarque)
            {
                Libelle = ExtDataReader.GetString(data, "libelle");
                Solde = !ExtDataReader.GetBoolean(data, "promotion");
                From = ExtDataReader.GetDateTime(data, "date" + demarque).Value;

                DateTime? nextDate = ExtDataReader.GetDateTime(data, "date" + (demarque + 1));
                if (nextDate.HasValue && nextDate.Value.Year >= 2000 && demarque != 6)
                {
                    To = nextDate.Value.AddDays(1).AddSeconds(-1);
                    if (Solde)
                    {
                        To = To.AddHours(8);
                    }
                }
                else
                {
                    nextDate = ExtDataReader.GetDateTime(data, "date7");
                    To = nextDate.Value.AddDays(1).AddSeconds(-1);
                }

                if (Solde)
                {
                    From = From.AddHours(8);
                }
            }

            public void Add(ContexteMetier ctx, LinkApi lnkApi, IDataReader data, int demarque)
            {
                Articles.Add(new InfoPromoArticle(ctx, lnkApi, data, demarque));
            }

            /// <summary>
            /// Written as &lt;discounts&gt; with from, to, solde, a percentage type with tax
            /// included and the label, holding every article of this level.
            /// </summary>
            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("discounts");
                xmlOutput.WriteAttributeString("from", StringSQL.FormatSQLDateTime(From));
                xmlOutput.WriteAttributeString("to", StringSQL.FormatSQLDateTime(To));
                xmlOutput.WriteAttributeString("solde", Solde ? "1" : "0");
                xmlOutput.WriteAttributeString("type", "percentage");
                xmlOutput.WriteAttributeString("tax", "1");
                xmlOutput.WriteAttributeString("name", Libelle);
                foreach (var article in Articles)
                {
                    article.Render(xmlOutput);
                }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// All promotion levels touching one critmod, keyed '&lt;store promotion
        /// number&gt;/&lt;level&gt;'. The constructor does not read its arguments.
        /// </summary>
        private class InfoPromoProduct
        {
            public Dictionary<string, InfoPromo> Promotions = new Dictionary<string, InfoPromo>();

            public InfoPromoProduct(ContexteMetier ctx, LinkApi lnkApi, IDataReader data)
            {
            }

            /// <summary>
            /// Each row adds its article to every level from 1 to ndemarque, creating the level on
            /// first use: a row with ndemarque 3 in store promotion 42 fills keys 42/1, 42/2 and
            /// 42/3.
            /// </summary>
            public void Add(ContexteMetier ctx, LinkApi lnkApi, IDataReader data)
            {
                for (int i = 1; i <= ExtDataReader.GetInt32(data, "ndemarque"); i++)
                {
                    var sb = new StringBuilder();
                    sb.Append(ExtDataReader.GetString(data, "no_soldemagasin"));
                    sb.Append("/");
                    sb.Append(i);
                    string key = sb.ToString();
                    if (!Promotions.ContainsKey(key))
                    {
                        Promotions.Add(key, new InfoPromo(ctx, lnkApi, data, i));
                    }
                    Promotions[key].Add(ctx, lnkApi, data, i);
                }
            }

            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("productdiscounts");
                foreach (var promotion in Promotions.Values)
                {
                    promotion.Render(xmlOutput);
                }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Quantity of one article in one store, keyed by the store code read as an integer.
        /// </summary>
        private class InfoStockWarehouse
        {
            public int Code;
            public int Stock;

            public InfoStockWarehouse(IDataReader data)
            {
                Code = ExtDataReader.GetInt32(data, "code_magasin");
                Stock = ExtDataReader.GetInt32(data, "qte");
            }

            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("warehouse");
                xmlOutput.WriteAttributeString("code", Code.ToString());
                xmlOutput.WriteValue(Stock);
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Stock of one critmod and size across the stock stores, plus prices taken from the
        /// reference store's row.
        /// </summary>
        private class InfoStock
        {
            public string NoLibTaille;
            public string NoCritmod;
            public string Reference;
            public string Ean;
            public decimal PA;
            public decimal PVA;
            public List<InfoStockWarehouse> Stocks = new List<InfoStockWarehouse>();

            public InfoStock(IDataReader data)
            {
                NoCritmod = ExtDataReader.GetString(data, "no_critmod");
                NoLibTaille = ExtDataReader.GetString(data, "no_libtaille");
                Reference = ExtDataReader.GetString(data, "ref");
                Ean = ExtDataReader.GetString(data, "ean13");
            }

            public void Add(LinkApi lnkApi, IDataReader data)
            {
                var warehouse = new InfoStockWarehouse(data);
                // Only the reference store's row sets the prices. If that store is not among the
                // stock stores, PA and PVA stay 0 and are not sent.
                if (warehouse.Code == lnkApi.Configuration.CodeMagasinRef)
                {
                    PA = ExtDataReader.GetDecimal(data, "paht");
                    PVA = ExtDataReader.GetDecimal(data, "pva") / (1.0m + lnkApi.GetTauxTVA(ExtDataReader.GetString(data, "mo_taxes")));
                }
                Stocks.Add(warehouse);
            }

            /// <summary>
            /// wp needs SyncPrixAchat and a positive PA. sp needs DontManagePrice off and a
            /// positive PVA. Per-store quantities need NoStockSync off.
            /// </summary>
            public void Render(LinkApi lnkApi, XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("stock");
                xmlOutput.WriteAttributeString("sku", Reference);
                if (Ean != null && Ean != "")
                {
                    xmlOutput.WriteAttributeString("ean", Ean);
                }
                if (((int)lnkApi.Configuration._SpecificConfig.Options & (int)PrestaShopSyncOptions.SyncPrixAchat) > 0 && PA > 0)
                {
                    xmlOutput.WriteElementString("wp", String.Format(CultureInfo.InvariantCulture, "{0:F2}", PA));
                }
                if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0 && PVA > 0)
                {
                    xmlOutput.WriteElementString("sp", String.Format(CultureInfo.InvariantCulture, "{0:F2}", PVA));
                }
                if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0)
                {
                    foreach (var stock in Stocks)
                    {
                        stock.Render(xmlOutput);
                    }
                }
                xmlOutput.WriteEndElement();
            }
        }

        #endregion

        #region Objets d'échange avec le serveur

        /// <summary>
        /// Reply of api_info.
        /// </summary>
        public class LinkApiInformation
        {
            public class TaxesInformations
            {
                public string id_tax_rules_group;
                public string name;
            }

            /// <summary>
            /// Greater than zero when the site asks for a full resync; Sync then resets every
            /// checkpoint and acknowledges.
            /// </summary>
            public int resync;
            public TaxesInformations[] Taxes;
            /// <summary>
            /// Starts at 1. Zero or less disables photo fields and photo collection in the Prepare
            /// methods.
            /// </summary>
            public int accept_photos = 1;
        }

        /// <summary>
        /// Reply of the api_version endpoint.
        /// </summary>
        public class LinkApiVersion
        {
            public bool api_enabled;
            public bool support_zip;
            public string version;
            public int max_upload;

            private Version _api_version;
            /// <summary>
            /// Parsed from version with System.Version on first access and cached; null while
            /// version is null.
            /// </summary>
            public Version api_version
            {
                get
                {
                    if (_api_version == null && version != null)
                    {
                        _api_version = new Version(version);
                    }
                    return _api_version;
                }
            }
        }

        /// <summary>
        /// Error reply; a non-zero error makes SendToAPI throw with msg.
        /// </summary>
        public class LinkApiError
        {
            public int error;
            public string msg;
        }

        /// <summary>
        /// Entry of the api_photoInfo reply: a photo number and the etag the server holds for it.
        /// </summary>
        public class LinkApiPhotosResponse
        {
            public ulong id_polaris;
            public string etag;
        }

        /// <summary>
        /// Reply of api_enqueueJob; its id chains the parts of a split upload.
        /// </summary>
        public class LinkAPIEnqueueResult
        {
            public string id;
            public int len;
        }

        /// <summary>
        /// Checkpoint of one element: its name, and the last-modification text up to which rows
        /// were sent. Stored together with the others as JSON in the site row.
        /// </summary>
        public class SyncInfo
        {
            public string Elt;
            public string LM;

            /// <summary>
            /// Moves the checkpoint to a fixed early timestamp, so every row compares later and is
            /// resent.
            /// </summary>
            public void Reset()
            {
                LM = "2000-01-01 00:00:00";
            }

            public static SyncInfo Empty(string elt)
            {
                return new SyncInfo { Elt = elt, LM = "" };
            }
        }

        /// <summary>
        /// Change filter for one export section. At construction it reads the database's current
        /// UTC time, before the section's query runs. Commit stores that time as the new
        /// checkpoint, so rows changed while the section was being written are picked up again on
        /// the next run.
        /// </summary>
        private class Syncer
        {
            private SyncInfo _SyncInfo;
            private string[] _SQLLastModifFields;
            private string _SQLLastModifBuiltField;
            private string _CurrentTime;

            public SyncInfo SyncInfo { get { return _SyncInfo; } }

            public Syncer(ContexteMetier ctx, SyncInfo syncInfo, params string[] SQLLastModifFields)
            {
                foreach (var time in ctx.SqlQueryListString("SELECT (current_timestamp at time zone 'utc')::TEXT"))
                {
                    _CurrentTime = time;
                }
                _SyncInfo = syncInfo;
                _SQLLastModifFields = SQLLastModifFields;

                // Builds GREATEST(<alias>.t_lastmodif, ...)::TEXT from the given aliases; an entry
                // containing a dot is used as a full column. 'm' and 'fc' give
                // GREATEST(m.t_lastmodif, fc.t_lastmodif)::TEXT.
                var sb = new StringBuilder();
                sb.Append("GREATEST(");
                foreach (var field in _SQLLastModifFields)
                {
                    if (!field.Contains("."))
                    {
                        sb.Append(field);
                        sb.Append(".t_lastmodif");
                    }
                    else
                    {
                        sb.Append(field);
                    }
                    sb.Append(", ");
                }
                // Removes the last ', '. Every caller in this class passes at least one field.
                sb.Remove(sb.Length - 2, 2);
                sb.Append(")::TEXT");
                _SQLLastModifBuiltField = sb.ToString();
            }

            public string GetSQLWhere()
            {
                // Gives, for example, (GREATEST(m.t_lastmodif)::TEXT > '<checkpoint>'). Both sides
                // are text, so the comparison is lexical on the timestamp strings.
                return String.Format("({0} > '{1}')", _SQLLastModifBuiltField, _SyncInfo.LM);
            }

            /// <summary>
            /// Only changes the shared SyncInfo object; nothing is stored until SaveSyncInfos.
            /// </summary>
            public void Commit()
            {
                _SyncInfo.LM = _CurrentTime;
            }
        }

        /// <summary>
        /// Set of photo numbers referenced by the exported document. It is filled from
        /// comma-separated lists while rendering and read by Execute for the upload.
        /// </summary>
        private class PhotosManager
        {
            private HashSet<ulong> _Photos = new HashSet<ulong>();

            public int NbPhotos { get { return _Photos.Count; } }

            public IEnumerable<ulong> Photos { get { return _Photos; } }

            /// <summary>
            /// Blank and non-numeric items are ignored, and duplicates collapse in the set: '12,
            /// 7,,x,12' adds 12 and 7.
            /// </summary>
            public void Add(string photos)
            {
                if (photos == null) return;

                foreach (var photo in photos.Split(','))
                {
                    ulong noPhoto = 0;
                    if (photo.Trim() != "" && ulong.TryParse(photo.Trim(), out noPhoto))
                    {
                        _Photos.Add(noPhoto);
                    }
                }
            }

            /// <summary>
            /// Numbers separated by ', ' with no trailing separator, such as 12, 7, in the set's
            /// enumeration order.
            /// </summary>
            public string GetPhotoList()
            {
                var sb = new StringBuilder();
                foreach (var noPhoto in _Photos)
                {
                    sb.Append(noPhoto);
                    sb.Append(", ");
                }
                if (sb.Length > 0)
                {
                    sb.Remove(sb.Length - 2, 2);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// State shared by all sections of one Execute run: the context, the single XML writer, the
        /// photo set, and the critmods whose stock was already written.
        /// </summary>
        private class ExecuteOnStreamArgs
        {
            public ContexteMetier ctx;
            public XmlWriter xmlOutput;
            public PhotosManager photosManager;
            public HashSet<string> StockDone = new HashSet<string>();
        }

        /// <summary>
        /// Callback type that Execute runs to write the sections.
        /// </summary>
        private delegate void ExecuteOnStreamDelegate(ExecuteOnStreamArgs args);

        #endregion
    }
}
