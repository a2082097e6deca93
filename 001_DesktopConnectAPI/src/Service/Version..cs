/*
 * Fetches the latest published Windows version of the desktop app after a token check and returns
 * it as a VersionResponse.
 */
using DesktopConnect.API.Exceptions;
using DesktopConnect.API.Model;
using Newtonsoft.Json;
using log4net;
using System.Reflection;

namespace DesktopConnect.API.Service
{
    public class Version : BaseService
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(
        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType
        );

        public Version(AccountAuth account) : base(account)
		{

		}

        public string VersionBaseUrl
        {
            get
            {
                return BaseAddress + "/application/desktopconnect";
            }
        }

        public VersionResponse Get()
        {
            VersionResponse ret = new VersionResponse();
            //get local version 
            ret.version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The local assembly version stays in ret only when the token check fails or a
            // non-authentication error is caught. A successful request replaces the whole object,
            // so the result then carries the server's version and url instead.
            try
            {
                if (ValidateToken())
                {
                    string url = VersionBaseUrl + "/windows";
                    ret = JsonConvert.DeserializeObject<VersionResponse>(Send(System.Net.Http.HttpMethod.Get, url));
                }
            }
            catch (AuthenticationException ex)
            {
                log.Error(ex);
                throw ex;
            }
            catch (System.Exception ex)
            {
                log.Error(ex);
            }
            return ret;
        }
    }
}
