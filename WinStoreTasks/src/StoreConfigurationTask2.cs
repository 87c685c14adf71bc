/*
 * An app-service background task that, when triggered under the name "microsoft-storeconfig",
 * holds the task open and answers incoming requests by dispatching on a "Command" string. The
 * commands run OEM discovery, send a billing token request for a PIID, return store configuration
 * values, or refresh MO discovery. Run stores the service deferral and connection in fields that
 * OnRequestReceived and OnCanceled later use. The service deferral is completed after a response
 * is sent, on cancellation, or at once when the trigger doesn't match.
 */
namespace WinStoreTasks
{
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;

    using WinStore.Core.Configuration;
    using WinStore.Instrumentation;
    using WinStore.OemDiscovery;

    using Windows.ApplicationModel.AppService;
    using Windows.ApplicationModel.Background;
    using Windows.Foundation.Collections;

    public sealed class StoreConfigurationTask2 : IBackgroundTask
    {
        /// <summary>
        /// Held from Run until a reply is sent, the task is canceled, or the trigger doesn't match;
        /// completing it lets the system end the task.
        /// </summary>
        private BackgroundTaskDeferral _serviceDeferral;

        private AppServiceConnection _appServiceConnection;

        /// <summary>
        /// Run awaits nothing and returns at once; the service deferral is what keeps the task
        /// alive for OnRequestReceived.
        /// </summary>
        public void Run(IBackgroundTaskInstance taskInstance)
        {

            taskInstance.Canceled += OnCanceled;

            // Take a service deferral so the service isn't terminated.
            this._serviceDeferral = taskInstance.GetDeferral();

            Log.LogInformation("StoreConfigurationTask fired, Suspend Count={0}", taskInstance.SuspendedCount);

            var details = taskInstance.TriggerDetails as AppServiceTriggerDetails;

            // Only connections opened under this service name get a request handler; any other
            // trigger releases the service deferral at once.
            if (details != null && details.Name == "microsoft-storeconfig")
            {
                this._appServiceConnection = details.AppServiceConnection;
                this._appServiceConnection.RequestReceived += OnRequestReceived;                
            }
            else
            {
                this._serviceDeferral.Complete();
            }
        }

        /// <summary>
        /// The request deferral keeps the request open across the awaits below until
        /// SendResponseAsync has completed.
        /// </summary>
        private async void OnRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            var deferral = args.GetDeferral();

            var response = new ValueSet();
            var message = args.Request.Message; 
            // cmd stays null when the message is null, lacks "Command", or holds a non-string
            // value; a null cmd reaches the default case and is echoed back under
            // "UnknownCommand".
            var cmd = default(string);
                        
            if(message != null && message.ContainsKey("Command"))
            {
                // NOTICE: We assume here that if there's a command it will be a string
                cmd = message["Command"] as string;
            }
                    
            switch(cmd)
            {                
                case "OEMDiscovery":
                    {
                        await OemDiscoveryController.RunAsync();
                    }
                    break;

                case "Purchase":
                    {
                        object piid;
                        // If "PIID" is absent, TryGetValue leaves piid null and null is passed on.
                        message.TryGetValue("PIID", out piid);
                        await WinStore.MOBilling.BillingToken.SendRequestIfNeededAsync(piid as string);
                        break;
                    }

                // Replies with nine entries, one per StoreConfiguration value, each under a fixed
                // key.
                case "GetConfiguration":
                    {
                        response.Add("MOID", StoreConfiguration.Moid);
                        response.Add("OEMID", StoreConfiguration.Oemid);
                        response.Add("SCMID", StoreConfiguration.Scmid);
                        response.Add("DeviceFamily", StoreConfiguration.DeviceFamily);
                        response.Add("DeviceFamilyVersion", StoreConfiguration.DeviceFamilyVersion);
                        response.Add("Architecture", StoreConfiguration.Architecture);
                        response.Add("Hardware", StoreConfiguration.Hardware);
                        response.Add("UpdateDownloadLimit", StoreConfiguration.UpdateDownloadLimit);
                        response.Add("AppDownloadLimit", StoreConfiguration.AppDownloadLimit);                 
                        break;
                    }

                case "MODiscovery":
                    {
                        await WinStore.MODiscovery.MODiscoveryController.EnsureFreshnessAsync(true);
                        break;
                    }

                default:
                    {
                        // Only this case and GetConfiguration add entries; the other commands
                        // reply with an empty ValueSet once their work finishes.
                        response.Add("UnknownCommand", cmd);
                        break;
                    }
            }

            await args.Request.SendResponseAsync(response);
            
            deferral.Complete();
            // Releases the hold taken in Run after this reply, letting the system end the task.
            this._serviceDeferral.Complete();
        }

        private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Log.LogWarning("Asked to cancel. Suspended Count={0} Reason={1}", sender.SuspendedCount, reason);
            // Releases the service deferral so a canceled task isn't kept open.
            this._serviceDeferral.Complete();
        }
    }
}
