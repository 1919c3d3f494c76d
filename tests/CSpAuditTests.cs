/*
 * Each test checks CSpAudit against a local SharePointSite stub, which the constructor starts on a
 * free loopback port and Dispose stops. Because xUnit builds a new instance for each test, each
 * test gets its own listener. The site accepts only the user and password given here, so the same
 * user name passes with the right password and fails with a wrong one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using SPAuditCS;
using Stubs;
using Xunit;

namespace SPAuditCs.Tests
{
    public class CSpAuditTests : IDisposable
    {
        private readonly SharePointSite site;
        private readonly string siteUrl;

        public CSpAuditTests()
        {
            // Binding to port 0 makes the operating system choose a free port, and the probe is
            // stopped so the stub's listener can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The trailing slash is needed because HttpListener rejects prefixes that do not end
            // in '/'.
            siteUrl = "http://localhost:" + port + "/";
            site = new SharePointSite(siteUrl, "admin@contoso.onmicrosoft.com", "Passw0rd", "Contoso");
            site.Start();
        }

        public void Dispose()
        {
            site.Stop();
        }

        [Fact]
        public void IsvalidCredentialsMAAcceptsTheSitesPassword()
        {
            Assert.True(new CSpAudit().IsvalidCredentialsMA("admin@contoso.onmicrosoft.com", "Passw0rd", siteUrl));
        }

        [Fact]
        public void IsvalidCredentialsMARefusesAWrongPassword()
        {
            Assert.False(new CSpAudit().IsvalidCredentialsMA("admin@contoso.onmicrosoft.com", "wrong", siteUrl));
        }

        [Fact]
        public void IsvalidCredentialsIsFalseWhenAzureAdCannotBeReached()
        {
            Assert.False(new CSpAudit().IsvalidCredentials("11111111-2222-3333-4444-555555555555", "secret", "contoso.onmicrosoft.com", siteUrl));
        }
    }
}
