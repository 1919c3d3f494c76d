// Stand-in for a SharePoint Online site, which no machine here reaches: it answers
// GET .../_api/web/title with the site's title when the request's HTTP Basic credentials are its one
// user and password, and 401 otherwise.
// Usage: SharePointSite.exe <urlPrefix> <userName> <password> <title>
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SharePointSite
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string authorization;
        private readonly string title;

        public SharePointSite(string urlPrefix, string userName, string password, string title)
        {
            listener.Prefixes.Add(urlPrefix);
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            this.title = title;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var request = context.Request;
                var response = context.Response;
                if (request.HttpMethod != "GET" || !request.Url.AbsolutePath.EndsWith("/_api/web/title"))
                {
                    response.StatusCode = 404;
                }
                else if (request.Headers["Authorization"] != authorization)
                {
                    response.StatusCode = 401;
                }
                else
                {
                    // The body is the bare title as plain text, whereas SharePoint's REST endpoint
                    // wraps the value in an OData XML or JSON document.
                    var body = Encoding.UTF8.GetBytes(title);
                    response.ContentType = "text/plain; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            }
        }

        public static void Main(string[] args)
        {
            var site = new SharePointSite(args[0], args[1], args[2], args[3]);
            site.Start();
            Console.WriteLine("Serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
