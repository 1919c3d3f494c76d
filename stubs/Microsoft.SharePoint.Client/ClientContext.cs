// Stand-in for the SharePoint client library (Microsoft.SharePoint.Client), which no package registry
// serves: only the members that SPAuditCS calls. ExecuteQuery loads the site's title over HTTP with
// HTTP Basic credentials, from GET <site URL>/_api/web/title.
using System;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Security;
using System.Text;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        private readonly Uri url;
        private Web pending;

        public ClientContext(string webFullUrl)
        {
            url = new Uri(webFullUrl);
            Web = new Web();
        }

        public ICredentials Credentials { get; set; }

        public Web Web { get; private set; }

        /// <summary>
        /// Only a Web is remembered and the retrieval expressions are ignored, so a later Load
        /// replaces an earlier one, whereas the real library queues every loaded object with its
        /// retrievals for the next ExecuteQuery.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
            pending = clientObject as Web;
        }

        public void ExecuteQuery()
        {
            if (pending == null)
            {
                return;
            }
            var titleUri = new Uri(url.AbsoluteUri.TrimEnd('/') + "/_api/web/title");
            var credential = Credentials.GetCredential(titleUri, "Basic");
            var request = WebRequest.Create(titleUri);
            request.Method = "GET";
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                pending.Title = reader.ReadToEnd();
            }
            pending = null;
        }

        public void Dispose()
        {
        }
    }

    public class Web
    {
        public string Title { get; internal set; }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly NetworkCredential credential;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            credential = new NetworkCredential(username, password);
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return credential;
        }
    }
}
