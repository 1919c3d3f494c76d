/*
 * Checks whether a set of Microsoft 365 credentials can actually query the unified audit log, and
 * reports the outcome as true or false instead of throwing. IsvalidCredentials takes an app's
 * client id and key, obtains an Exchange Online access token and passes it as a bearer password to
 * a remote PowerShell session. IsvalidCredentialsMA first signs in to SharePoint Online with a
 * user name and password, then opens the same kind of session with those credentials. The final
 * check in both is one small Search-UnifiedAuditLog query for the current day. Any exception at
 * any stage is swallowed, optionally appended to a log file, and turned into false.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.Client;
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Net;
using System.Globalization;

namespace SPAuditCS
{
    /// <summary>
    /// Has no fields; each validation call builds and releases its own contexts, runspaces and
    /// pipelines.
    /// </summary>
    public class CSpAudit : IDisposable
    {
        /// <summary>
        /// The finalizer only forwards to Dispose, so finalizing an instance forces one more
        /// garbage collection.
        /// </summary>
        ~CSpAudit()
        {
            Dispose();
        }

        /// <summary>
        /// Returns true only when a token is issued for the client id and key and the audit query
        /// below completes without throwing. The domainname value is used twice: it completes the
        /// authority address, and it forms the clientid@domainname user name on the PowerShell
        /// credential.
        /// </summary>
        public bool IsvalidCredentials(string clientid, string securekey, string domainname, string adminUrl)
        {
            // Both flags are set together on the single success path, so the final expression
            // reduces to valid; every failure leaves both false.
            bool valid = false; bool isvalid = false;
            try
            {
                // SecurityProtocol is process-wide, so ORing in TLS 1.2 keeps whatever protocols
                // the host already enabled and adds 1.2 for every later connection.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string connectUri = @"https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0";
                AuthenticationContext authContext = new AuthenticationContext("https://login.windows.net/" + domainname);
                ClientCredential clientCredential = new ClientCredential(clientid, securekey);
                // The call returns a Task, so this check only guards against a missing task. A
                // rejected client id or key surfaces as an exception when Result is read below and
                // ends in the outermost catch.
                var authenticationResult = authContext.AcquireTokenAsync("https://outlook.office365.com", clientCredential);
                if (authenticationResult == null)
                {
                    return false;
                }
                // Reading Result blocks the calling thread until the token request finishes.
                string token = authenticationResult.Result.AccessToken;
                // The password carries the token in header form: Bearer, a space, then the token.
                // It is paired with the BasicAuthToOAuthConversion flag added to the connection
                // URI below.
                token = "Bearer" + " " + token;
                // PSCredential takes its password as a SecureString, so the token is copied in one
                // character at a time.
                var securePassword = new SecureString();
                foreach (var c in token)
                    securePassword.AppendChar(c);
                using (ClientContext context = new ClientContext(adminUrl))
                {
                    // The user name is the client id joined to the domain, so client id abc and
                    // domain xyz give abc@xyz.
                    PSCredential credential = new PSCredential(clientid + "@" + domainname, securePassword);
                    string connectionTestUri = connectUri + "&BasicAuthToOAuthConversion=true";
                    var connectionUri = new Uri(connectionTestUri);
                    // The shell URI selects the Exchange configuration on the remote endpoint, and
                    // Basic authentication sends the credential as built above. Up to 40
                    // redirections are followed before opening fails.
                    var wsManConnectionInfo = new WSManConnectionInfo(connectionUri, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credential);
                    wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                    wsManConnectionInfo.MaximumConnectionRedirectionCount = 40;
                    using (Runspace runSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo))
                    {
                        try
                        {
                            // Opening the runspace is the first point where the credential reaches
                            // the remote endpoint; a rejection throws here and is logged as stage
                            // 2.
                            runSpace.Open();
                            // Both bounds are today's local date in month/day/year form followed
                            // by a fixed time: just after midnight for the start and 11:59:59 PM
                            // for the end. The query therefore covers only the current day.
                            string startime = DateTime.Now.ToString("MM/dd/yyyy 00:00:01", CultureInfo.InvariantCulture) + " AM";
                            string endtime = DateTime.Now.ToString("MM/dd/yyyy 11:59:59", CultureInfo.InvariantCulture) + " PM";

                            using (Pipeline pipeline = runSpace.CreatePipeline())
                            {
                                // ResultSize 1 and the single record type keep the query to at
                                // most one record. The output is discarded; only whether Invoke
                                // throws matters.
                                pipeline.Commands.Add("Search-UnifiedAuditLog");
                                pipeline.Commands[0].Parameters.Add("ResultSize", 1);
                                pipeline.Commands[0].Parameters.Add("RecordType", "SharePointFileOperation");
                                pipeline.Commands[0].Parameters.Add("StartDate", startime);
                                pipeline.Commands[0].Parameters.Add("EndDate", endtime);
                                try
                                {
                                    // If Invoke throws, both flags stay false; only a completed
                                    // call sets them.
                                    pipeline.Invoke();
                                    isvalid = true;
                                    valid = true;
                                }
                                catch (Exception Ex)
                                {
                                    // Logging happens only when the log folder already exists. The
                                    // leading 1, 2 or 3 in the message marks which try block
                                    // failed.
                                    if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                                    {
                                        string log = "* " + DateTime.Now + " : 1. Error while trying to validate credentials : " + Ex.Message + Environment.NewLine + Ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                                        System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                                    }
                                }
                                // These explicit calls run only after Invoke's outcome is handled;
                                // if something throws earlier, the using blocks still release the
                                // pipeline and runspace.
                                pipeline.Dispose();
                                runSpace.Close();
                            }
                        }
                        catch (Exception Ex)
                        {
                            if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                            {
                                string log = "* " + DateTime.Now + " : 2. Error while trying to validate credentials : " + Ex.Message + Environment.NewLine + Ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                                System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                            }
                        }
                    }
                    credential = null;
                    wsManConnectionInfo = null;
                }
            }
            catch (Exception ex)
            {
                // Stage 3 catches everything else, including token failures and a malformed
                // adminUrl. Nothing is rethrown, so the caller only ever sees false.
                if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                {
                    string log = "* " + DateTime.Now + " : 3. Error while trying to validate credentials : " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                    System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                }
            }
            GC.Collect();
            return valid == false ? false : isvalid;
        }

        /// <summary>
        /// Validates a user name and password in two steps: a SharePoint Online sign-in against
        /// adminUrl, then the same audit query over remote PowerShell with the same credentials.
        /// The second step is skipped when the first fails, and the method returns true only if
        /// both succeed.
        /// </summary>
        public bool IsvalidCredentialsMA(string userName, string password, string adminUrl)
        {
            // Unlike the app-only check, this assignment replaces the process-wide protocol set
            // with TLS 1.0, 1.1 and 1.2, dropping any other value set earlier.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            bool valid = false; bool isvalid = false;
            try
            {
                // One SecureString is built and used for both the SharePoint credentials and the
                // PowerShell credential.
                var securePassword = new SecureString();
                foreach (char c in password)
                    securePassword.AppendChar(c);
                using (ClientContext context = new ClientContext(adminUrl))
                {
                    #region"Verify Web URL"
                    try
                    {
                        // Loading only the web's Title and executing the query forces one real
                        // round trip. A wrong URL, user or password therefore throws here and
                        // leaves valid false.
                        context.Credentials = new SharePointOnlineCredentials(userName, securePassword);
                        context.Load(context.Web, web => web.Title);
                        context.ExecuteQuery();
                        context.Dispose();
                        valid = true;
                    }
                    catch (Exception ex)
                    {
                        if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                        {
                            string log = "* " + DateTime.Now + " : 4. Error while trying to validate Tenant URL : " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                            System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                        }
                    }
                    #endregion
                }
                if (valid)
                {
                    // No conversion flag is added here, because the password passed is the user's
                    // own rather than a bearer token.
                    string connectUri = @"https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0";
                    PSCredential credential = new PSCredential(userName, securePassword);
                    var connectionUri = new Uri(connectUri);
                    var wsManConnectionInfo = new WSManConnectionInfo(connectionUri, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credential);
                    wsManConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                    wsManConnectionInfo.MaximumConnectionRedirectionCount = 40;
                    using (Runspace runSpace = RunspaceFactory.CreateRunspace(wsManConnectionInfo))
                    {
                        try
                        {
                            runSpace.Open();
                            string startime = DateTime.Now.ToString("MM/dd/yyyy 00:00:01", CultureInfo.InvariantCulture) + " AM";
                            string endtime = DateTime.Now.ToString("MM/dd/yyyy 11:59:59", CultureInfo.InvariantCulture) + " PM";
                            using (Pipeline pipeline = runSpace.CreatePipeline())
                            {
                                pipeline.Commands.Add("Search-UnifiedAuditLog");
                                pipeline.Commands[0].Parameters.Add("ResultSize", 1);
                                pipeline.Commands[0].Parameters.Add("RecordType", "SharePointFileOperation");
                                pipeline.Commands[0].Parameters.Add("StartDate", startime);
                                pipeline.Commands[0].Parameters.Add("EndDate", endtime);
                                try
                                {
                                    pipeline.Invoke();
                                    // Only isvalid is set here, since valid already holds the
                                    // SharePoint result; the return below needs both.
                                    isvalid = true;
                                }
                                catch (Exception Ex)
                                {
                                    if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                                    {
                                        string log = "* " + DateTime.Now + " : 1. Error while trying to validate credentials : " + Ex.Message + Environment.NewLine + Ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                                        System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                                    }
                                }
                                pipeline.Dispose();
                                runSpace.Close();
                            }
                        }
                        catch (Exception Ex)
                        {
                            if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                            {
                                string log = "* " + DateTime.Now + " : 2. Error while trying to validate credentials : " + Ex.Message + Environment.NewLine + Ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                                System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                            }
                        }
                    }
                    credential = null;
                    wsManConnectionInfo = null;
                }
            }
            catch (Exception ex)
            {
                if (System.IO.Directory.Exists("c:\\AddMod365Log"))
                {
                    string log = "* " + DateTime.Now + " : 3. Error while trying to validate credentials : " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + "**********" + Environment.NewLine;
                    System.IO.File.AppendAllText(@"c:\\AddMod365Log\\logs.dat", log);
                }
            }
            GC.Collect();
            // Returns false when the SharePoint sign-in failed, and otherwise the outcome of the
            // audit query.
            return valid == false ? false : isvalid;
        }

        /// <summary>
        /// Releases nothing itself; it only forces a garbage collection, and it is also reached
        /// from the finalizer.
        /// </summary>
        public void Dispose()
        {
            GC.Collect();
        }
    }
}
