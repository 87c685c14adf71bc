using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using WinStore.Instrumentation;
using WinStore.Network;

// Namespaces that the tasks name and that hold nothing they call.
namespace System.Runtime.InteropServices.WindowsRuntime { }
namespace Windows.ApplicationModel.Resources { }
namespace Windows.ApplicationModel.Activation { }
namespace WinStore.Controller { }

namespace Microsoft.Marketplace.Storefront.LicensingIntegration
{
    public sealed class LicenseControllerManger
    {
        private const string LicenseStatePrefix = "License.";

        public static LicenseControllerManger Instance { get; } = new LicenseControllerManger();

        /// <summary>
        /// Removes the licence state that local settings hold, before pre-install enables the app.
        /// </summary>
        public void ForceCleanupOnPreEnabling()
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            foreach (string key in values.Keys.Where(key => key.StartsWith(LicenseStatePrefix)).ToList())
            {
                values.Remove(key);
            }

            Log.LogInformation("Licence state cleaned up before pre-enabling");
        }
    }
}

namespace WinStore.Helpers
{
    public static class TaskRegistrar
    {
        // Each name is also the entry point: the class of that name in WinStoreTasks.
        private static readonly (string Name, IBackgroundTrigger Trigger)[] Tasks =
        {
            ("MODiscoveryTask", new TimeTrigger(1440, false)),
            ("OemDiscoveryTask", new TimeTrigger(1440, false)),
            ("UICCPinLockStateChangeTask", new PinLockStateChangeTrigger()),
            ("StoreConfigurationTask", new TimeTrigger(1440, false)),
            ("TileUpdateTask", new TimeTrigger(60, false)),
        };

        /// <summary>
        /// Registers each of the store's tasks that no registration of that name holds yet.
        /// </summary>
        public static void RegisterBackgroundTasksIfNeeded()
        {
            var registered = BackgroundTaskRegistration.AllTasks.Values.Select(task => task.Name).ToList();
            foreach (var task in Tasks.Where(task => !registered.Contains(task.Name)))
            {
                var builder = new BackgroundTaskBuilder { Name = task.Name, TaskEntryPoint = "WinStoreTasks." + task.Name };
                builder.SetTrigger(task.Trigger);
                builder.Register();
                Log.LogInformation("Registered background task {0}", task.Name);
            }
        }
    }
}

namespace WinStore.MOBilling
{
    public static class BillingToken
    {
        /// <summary>
        /// Sends a billing token request for the PIID to the operator billing endpoint; none without a PIID.
        /// </summary>
        public static async Task SendRequestIfNeededAsync(string piid)
        {
            if (string.IsNullOrEmpty(piid))
            {
                Log.LogInformation("BillingToken: no PIID, no request needed");
                return;
            }

            string url = await Nexus.CompleteUrlFromEndpoint(Nexus.Endpoint.OperatorBillingEndpoint);
            HttpResponse response = await HttpRequest.GetUrlAsync(url + "?piid=" + System.Uri.EscapeDataString(piid), "BillingToken");
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.LogWarning("BillingToken: request for {0} refused: {1}", piid, response.StatusCode);
                return;
            }

            Log.LogInformation("BillingToken: request for {0} accepted", piid);
        }
    }
}
