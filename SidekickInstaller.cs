/*
 * Installs the embedded Sidekick client. It extracts the installer into a new, ACL-restricted
 * folder under Program Files and checks its SHA-256 hash; in managed mode it also validates the
 * bundled deployment.json and runs Sidekick.ps1 instead of a silent setup. The exit code becomes
 * an Outcome, and a success or reboot is confirmed through the agent's service key. The folder is
 * deleted on return unless the installer is still running.
 */
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace IxsaVex;

public static class SidekickInstaller
{
    public static async Task<Outcome> Install(bool managed,Action<string> progress)
    {
        // A GUID in N format (32 hex digits, no dashes) gives each call its own staging folder, so
        // separate runs do not share files.
        string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"IxsaVex","SetupCache",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Protect the randomized staging location before the staged payload exists.
        // This uses well-known SIDs rather than host-locale account names.
        var security=new DirectorySecurity();
        // Passing preserveInheritance as false drops inherited entries, leaving only the two Full
        // Control rules added below, which subfolders and files inherit.
        security.SetAccessRuleProtection(true,false);
        foreach(var identity in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
            security.AddAccessRule(new(new SecurityIdentifier(identity,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        new DirectoryInfo(root).SetAccessControl(security);
        bool processRunning=false;
        try
        {
            using Stream source=typeof(Engine).Assembly.GetManifestResourceStream(typeof(Engine).Assembly.GetManifestResourceNames().Single(n=>n.EndsWith("Sidekick79.zip")))!;
            using var zip=new ZipArchive(source,ZipArchiveMode.Read);
            string setupPath=Path.Combine(root,"Install-Sidekick.exe");
            zip.GetEntry("Install-Sidekick.exe")!.ExtractToFile(setupPath);
            using(var setup=File.OpenRead(setupPath))
            {
                // The hash comes from the extracted file at the same path later handed to the
                // installer; ToHexString yields uppercase, hence the case-insensitive comparison.
                string digest=Convert.ToHexString(await SHA256.HashDataAsync(setup));
                if(!digest.Equals(SidekickDeployment.InstallerSha256,StringComparison.OrdinalIgnoreCase))
                    return new(Stage.Verification,"Embedded Sidekick installer integrity check failed.");
            }

            if(managed)
            {
                string enrollmentPath=Path.Combine(root,"deployment.json");
                zip.GetEntry("deployment.json")!.ExtractToFile(enrollmentPath);
                // Before elevating, validate the enrollment artifact. Corrupt, altered,
                // or expired input stops the Sidekick step here.
                try{SidekickDeployment.Validate(await File.ReadAllTextAsync(enrollmentPath),DateTimeOffset.UtcNow);}
                catch{return new(Stage.Deployment,"Sidekick enrollment configuration expired or is invalid. Obtain a renewed Alex custom package; other applications can still install.");}
            }
            progress(managed?
                "Installing Sidekick as SYSTEM and enrolling under alex@customer.example…":
                "Installing the generic Sidekick client…");
            // Managed mode passes the installer path to Sidekick.ps1 through WW_SIDEKICK_EXE;
            // generic mode runs it directly with -Silent.
            int code=managed
                ?await Engine.Script("Sidekick.ps1",new(){["WW_SIDEKICK_EXE"]=setupPath})
                :await Engine.Run(setupPath,["-Silent"]);
            // Exit code 61 marks the installer as still running; setting processRunning keeps the
            // finally block from deleting the staging folder.
            processRunning=code==61;
            if(processRunning) return new(Stage.Deployment,"Sidekick is still running after the wait limit. Its protected staging folder and task were retained. Verify completion before retrying.",code);
            var result=ExitCodes.Interpret(code);
            // Only Complete and Reboot proceed to the service check; every other
            // interpreted result is returned unchanged.
            if(result.Stage is not Stage.Complete and not Stage.Reboot)return result;
            // A Reboot result also needs this HKLM service key; it keeps its Reboot stage and only
            // its message is replaced.
            using var service=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\IxsaVexRemoteAgent");
            if(service is null)return new(Stage.Deployment,"Sidekick installer exited successfully, but its agent service was not found. Inspect Sidekick setup diagnostics before retrying.",code);
            return result with{Message=managed
                ?"Sidekick custom setup completed. Verify this computer under alex@customer.example in the Sidekick dashboard; existing pairings are preserved."
                :"Generic Sidekick setup completed. Finish account setup in Sidekick when ready; no Alex enrollment configuration was supplied."};
        }
        finally{if(!processRunning)try{Directory.Delete(root,true);}catch{}}
    }
}
