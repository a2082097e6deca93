/*
 * Reads, downloads and replaces files on the API under the /file/{id} path for one account. Each
 * method first runs ValidateToken, which may refresh or fetch the account's token, then builds the
 * URL from the file id and hands the request to the BaseService helpers. JSON replies are
 * deserialized into FileResponse. AuthenticationException is logged and rethrown from every
 * method; other errors are logged and give null, except in DownloadAsync, which rethrows them.
 */
using DesktopConnect.API.Exceptions;
using System;
using System.Net.Http;
using DesktopConnect.API.Model;
using Newtonsoft.Json;
using System.IO;
using DesktopConnect.API.Helpers;
using log4net;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DesktopConnect.API
{
    public class File : BaseService
    {
        private static readonly ILog log = LogManager.GetLogger
                        (typeof(File));

        public File(AccountAuth account) : base(account)
        {
        }

        /// <summary>
        /// No trailing slash, so every method adds "/" and the id itself, e.g. id 5 gives
        /// BaseAddress + "/file/5".
        /// </summary>
        public string FileBaseUrl
        {
            get
            {
                return BaseAddress + "/file";
            }
        }

        
        /// <summary>
        /// Fetches the file's details by id with a GET. The result is null when the request or
        /// parsing fails, or when the body deserializes to null.
        /// </summary>
        public FileResponse Get(long id)
        {
            FileResponse response = null;

            try
            {
                if (ValidateToken()) 
                {
                    var url = string.Format("{0}/{1}", FileBaseUrl, id);
                    response = JsonConvert.DeserializeObject<FileResponse>(Send(HttpMethod.Get, url, null));
                }
            }
            catch (AuthenticationException aex)
            {
                log.Error(aex);
                throw aex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Loads the whole file into memory through the blocking BaseService.Download. Auth error
        /// codes in the reply are not checked there, so an error body comes back as bytes.
        /// </summary>
        public byte[] Download(long id)
        {
            byte[] response = null;

            try
            {
                if (ValidateToken())
                {
                    var url = string.Format("{0}/{1}/download", FileBaseUrl, id);
                    response = Download(HttpMethod.Get, url);
                }
            }
            catch (AuthenticationException aex)
            {
                log.Error(aex);
                throw aex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Streams the file into the caller's stream, with optional progress and cancellation.
        /// </summary>
        public async System.Threading.Tasks.Task DownloadAsync(long id, Stream destination, IProgress<TransferProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                if (ValidateToken())
                {
                    var url = string.Format("{0}/{1}/download", FileBaseUrl, id);
                    await DownloadAsync(HttpMethod.Get, url, destination, progress, cancellationToken);
                }
            }
            catch (AuthenticationException aex)
            {
                log.Error(aex);
                throw aex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // No result tells the caller of a failed or cancelled download, so it goes on to them.
                throw;
            }
        }

        /// <summary>
        /// Replaces the file's content with a blocking PUT through Send, which also refreshes the
        /// token and retries on an auth error reply.
        /// </summary>
        public FileResponse Upload(long id, string filename, byte[] file)
        {
            FileResponse response = null;

            try
            {
                if (ValidateToken())
                {
                    var url = string.Format("{0}/{1}/update", FileBaseUrl, id);
                    var content = new MultipartFormDataContent();
                    // The part's file name keeps only the extension of filename, e.g. "report.pdf"
                    // is sent as "file.pdf".
                    content.Add(new ByteArrayContent(file), "file", "file" + Path.GetExtension(filename));

                    response = JsonConvert.DeserializeObject<FileResponse>(Send(HttpMethod.Put, url, content));
                }
            }
            catch (AuthenticationException aex)
            {
                log.Error(aex);
                throw aex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Asynchronous version of Upload with progress and cancellation. It goes through
        /// BaseService.UploadAsync, which refreshes the token and retries on auth error codes 114
        /// and 115.
        /// </summary>
        public async Task<FileResponse> UploadAsync(long id, string filename, byte[] file, IProgress<TransferProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            FileResponse response = null;

            try
            {
                if (ValidateToken())
                {
                    var url = string.Format("{0}/{1}/update", FileBaseUrl, id);
                    var content = new MultipartFormDataContent();
                    var streamContent = new ByteArrayContent(file);
                    // Unlike Upload, this sends the full caller-given file name, e.g. "report.pdf"
                    // stays "report.pdf".
                    streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                    {
                        Name = "file",
                        FileName = filename,
                    };
                    content.Add(streamContent);

                    response = JsonConvert.DeserializeObject<FileResponse>(await UploadAsync(url, content, progress, cancellationToken));
                }
            }
            catch (AuthenticationException aex)
            {
                log.Error(aex);
                throw aex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }
    }
}
