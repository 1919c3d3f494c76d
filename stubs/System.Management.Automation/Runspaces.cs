// Stand-in for PowerShell remoting (System.Management.Automation and its Runspaces namespace), whose
// WSMan remoting no registry serves for net48 and which does not run on Linux. Exchange Online's remote
// PowerShell is not rebuilt: a runspace opens, and a pipeline's Invoke returns the empty result of a
// tenant with no audit records. Only the members that SPAuditCS calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;

namespace System.Management.Automation
{
    public class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
        }
    }

    public class PSObject
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Basic
    }

    public class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
        }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        public int MaximumConnectionRedirectionCount { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace()
        {
        }

        internal bool IsOpen { get; private set; }

        public void Open()
        {
            IsOpen = true;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
        }

        public CommandCollection Commands { get; private set; }

        public Collection<PSObject> Invoke()
        {
            if (!runspace.IsOpen)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }

    public class CommandCollection : List<Command>
    {
        public void Add(string command)
        {
            Add(new Command());
        }
    }

    public class Command
    {
        public Command()
        {
            Parameters = new Dictionary<string, object>();
        }

        public Dictionary<string, object> Parameters { get; private set; }
    }
}
