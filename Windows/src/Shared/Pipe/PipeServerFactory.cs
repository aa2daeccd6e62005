/*
 * Builds PipeServer instances from one pipe name, a list of access rules, an optional allowed user
 * and a log name. Create turns the access rules into a security descriptor. On Windows NT
 * platforms it creates the pipe natively with that descriptor in SDDL form and wraps the handle in
 * a NamedPipeServerStream. Otherwise it creates a plain single-instance, byte-mode pipe by name.
 * The server starts at once unless the caller asks to start it later.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using CSNamedPipeServer;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Pipe
{
    internal class PipeServerFactory : IServiceServerCommunicationFactory
    {
        /// <summary>
        /// Each access builds a new rule giving full control to the built-in Administrators group.
        /// </summary>
        public static PipeAccessRule AdminAccessRule => new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl
            , AccessControlType.Allow);

        /// <summary>
        /// Each access builds a new rule granting read and write to users signed in interactively.
        /// </summary>
        public static PipeAccessRule UserAccessRule => new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)
            , PipeAccessRights.Read | PipeAccessRights.Write | PipeAccessRights.ReadWrite
            , AccessControlType.Allow);

        private readonly string _pipeName;
        private readonly List<PipeAccessRule> _accessRules;
        private readonly string _allowedUser;
        private readonly string _debugName;

        public PipeServerFactory(string pipeName, PipeAccessRule accessRule, string debugName = "pipeServer", string allowedUser = null)
            : this(pipeName, new List<PipeAccessRule>{accessRule}, debugName, allowedUser)
        {
        }

        public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules, string debugName = "pipeServer", string allowedUser = null)
        {
            _pipeName = pipeName;
            _accessRules = accessRules;
            _allowedUser = allowedUser;
            _debugName = debugName;
        }

        public ICommunicationServer Create(bool start = true)
        {
            var pipeAccessSecurity = new PipeSecurity();
            foreach (var accessRule in _accessRules)
            {
                pipeAccessSecurity.AddAccessRule(accessRule);
            }

            // Only the access section goes into the SDDL text passed to the native call; a null
            // handle selects the name-based constructor below.
            var pipeHandle = System.Environment.OSVersion.Platform == System.PlatformID.Win32NT ? NativeNamedPipeServer.CreateNamedPipeServer(_pipeName, pipeAccessSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access)) : null;

            var pipeServer = new PipeServer(pipeHandle != null ? new NamedPipeServerStream(PipeDirection.InOut, true, false, pipeHandle) : new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous), _debugName, _allowedUser);

            Log.Debug($"Creating PipeServer with name '{_pipeName}'");
            if (start)
            {
                pipeServer.Start();
            }

            return pipeServer;
        }
    }
}
