// Stand-in for the maker's Norbezo library (not served): network checks by HTTP HEAD requests.
using System.Configuration;
using System.Net;

namespace Norbezo.Utils
{
    public static class Common
    {
        public static string InternetCheckUrl = ConfigurationManager.AppSettings["InternetCheckUrl"];

        public static bool CheckInternetConnection(int seconds)
        {
            return Head(InternetCheckUrl, seconds * 1000) != null;
        }

        public static bool FileExistOnUrl(string url)
        {
            return Head(url, 100000) == HttpStatusCode.OK;
        }

        private static HttpStatusCode? Head(string url, int timeout)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = timeout;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode;
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
