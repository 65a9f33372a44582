/*
 * Starts a development host. It registers the wallet app's success and error code sets, creates
 * the base app with the "/apps/digital-wallet-app" path, points its secondary database at a local
 * SQLite file and runs the app with the command-line arguments.
 */
using TalteRex.Abstractions.Configurations;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.ErrorCodes;
using TalteRex.Abstractions.SuccessCodes;
using TalteRex.App.Digital.Wallet.Extensions;

namespace TalteRex.Core.Dev;

public class Program
{
    public static void Main(string[] args)
    {
        SuccessCodesExtensions.AddSuccessCodeExtension(new DigitalWalletAppSuccessCodeExtension());
        ErrorCodesExtensions.AddErrorCodeExtension(new DigitalWalletAppErrorCodeExtension());
        TalteRexAppBase dorravelApp = new(true, "/apps/digital-wallet-app");
        dorravelApp.AddConnectionStringsConfiguration(new ConnectionStringsConfiguration { SecondaryDatabaseFilePath = "sqlite/sqlite.db" });
        dorravelApp.Run(args);
    }
}
