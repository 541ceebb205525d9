/*
 * Outcome of starting the update installer, and the stage names Updater writes into its log lines.
 */
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using JalsaVia.Services;

namespace JalsaVia.Services
{
    public enum UpdateInstallOutcome
    {
        LaunchFailed,
        LaunchSucceeded,
    }

    public enum UpdateStage
    {
        Checking,
        Downloading,
        Verifying,
        Installing,
        Restarting,
    }
}
