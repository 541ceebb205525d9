using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using JalsaVia.Services;

namespace JalsaVia.Windows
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
