/*
 * Declares the command-line options bound by CommandLineParser, with a per-user default pipe name
 * and two computed properties that group the options into licensing commands and package commands.
 */
using System.Collections.Generic;
using System;
using CommandLine;

namespace Unity.Licensing.Client
{
    class Options
    {
        [Option("showContext", Default = false,
            HelpText = "Display all context values used to describe the identity of the current user (and exit).")]
        public bool ShowContext { get; set; }

        [Option("showEntitlements", Default = false,
            HelpText = "List all entitlements granted to the current user (and exit).")]
        public bool ShowEntitlements { get; set; }

        [Option("showAllEntitlements", Default = false,
            HelpText = "List all entitlements known on this machine, regardless of whether they are granted to the current user (and exit).")]
        public bool ShowAllEntitlements { get; set; }

        /// <summary>
        /// Repeatable option that collects license file paths; it has no default or help text.
        /// </summary>
        [Option("license")]
        public IEnumerable<string> LicenseFiles { get; set; }

        [Option("syncEntitlements", Default = false,
            HelpText = "Perform entitlement replication from server (and exit).")]
        public bool SyncEntitlements { get; set; }

        /// <summary>
        /// Stays null until NamedPipe is read without having been set.
        /// </summary>
        string m_NamedPipe;

        [Option("namedPipe", HelpText = "Listen for entitlement requests on the given named pipe")]
        public string NamedPipe
        {
            // System.Environment is fully qualified because this class's Environment property
            // hides the type name. The default is cached on first read, and it gives each OS user
            // a pipe name of their own, and with it a server mutex of their own.
            get { return m_NamedPipe ?? (m_NamedPipe = "Unity-LicenseClient-" + System.Environment.UserName); }
            set { m_NamedPipe = value; }
        }

        [Option("environment", HelpText = "Set environment used as a url suffix for remote calls")]
        public string Environment { get; set; }

        [Option("acquire-floating", Default = false, HelpText = "Acquire floating license lease")]
        public bool AcquireLicense { get; set; }

        /// <summary>
        /// Only a non-null token marks this command as requested, because ExecuteLicensingCommand
        /// tests RenewLease and ReturnLease against null.
        /// </summary>
        [Option("renew-floating", Default = null, HelpText = "Renew floating license lease with the given token")]
        public string RenewLease { get; set; }

        [Option("return-floating", Default = null, HelpText = "Return floating license lease with the given token")]
        public string ReturnLease { get; set; }

        [Option("showRemoteEntitlements", Default = false,
            HelpText = "Show available entitlements from remote (cloud or licensing server")]
        public bool ShowRemoteEntitlements { get; set; }

        [Option("activateSession", Default = false,
            HelpText = "Activate a licensing session for a given organization of the user")]
        public bool ActivateSession { get; set; }

        [Option("destroySession", Default = false,
            HelpText = "Destroy the license session associated to the given guid")]
        public bool DestroySession { get; set; }

        [Option("sessionId", Default = null, HelpText = "A license session id")]
        public string SessionId { get; set; }

        [Option("organization", Default = null, HelpText = "The user's organization")]
        public string Organization { get; set; }

        [Option("accessToken", Default = null,
            HelpText =
                "Optional access token used to request license server API. If token is not provided, accessToken file from Hub will be used instead")]
        public string AccessToken { get; set; }

        /// <summary>
        /// With the default of false, auto shutdown stays on unless this flag is passed.
        /// </summary>
        [Option("disable-auto-shutdown", Default = false,  HelpText = "Disable licensing client's auto shutdown. Default value is false")]
        public bool DisableAutoShutdown { get; set; }

        [Option("packages-download-acl", Default = false,
            HelpText =
                "Download list of packages access control list")]
        public bool PackagesDownloadACL { get; set; }
        
        [Option("packages-show-acl", Default = false,
            HelpText =
                "Show list of packages access control list")]
        public bool PackagesShowACL { get; set; }

        /// <summary>
        /// True when any of the four flags is set or a lease token was given; an empty token string
        /// still counts, since only null is excluded. SessionId, Organization and AccessToken do
        /// not affect it.
        /// </summary>
        public bool ExecuteLicensingCommand =>
            DestroySession || 
            ActivateSession || 
            ShowRemoteEntitlements || 
            AcquireLicense || 
            RenewLease != null || 
            ReturnLease != null;

        /// <summary>
        /// True when either package ACL flag is set; it does not depend on ExecuteLicensingCommand,
        /// so both can be true together.
        /// </summary>
        public bool ExecutePackageCommand => 
            PackagesDownloadACL ||
            PackagesShowACL;

    }
}
