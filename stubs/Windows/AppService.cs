// Stand-in for Windows.ApplicationModel.AppService and Windows.Foundation(.Collections): an app
// service connection that the system side opens and sends one message on.
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object> { }
}

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// Only Success exists and SendResponseAsync always returns it; the Windows enum also has
    /// Failure, ResourceLimitsExceeded and others.
    /// </summary>
    public enum AppServiceResponseStatus { Success }

    public sealed class AppServiceTriggerDetails
    {
        public AppServiceTriggerDetails(string name, AppServiceConnection appServiceConnection)
        {
            Name = name;
            AppServiceConnection = appServiceConnection;
        }

        public string Name { get; }
        public AppServiceConnection AppServiceConnection { get; }
    }

    public sealed class AppServiceConnection
    {
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        /// <summary>The caller's side: sends a message and waits for the response; null when nothing handles it.</summary>
        public async Task<ValueSet> SendMessageAsync(ValueSet message, TimeSpan timeLimit)
        {
            var request = new AppServiceRequest(message);
            var handler = RequestReceived;
            if (handler == null)
            {
                return null;
            }

            handler(this, new AppServiceRequestReceivedEventArgs(request));
            var response = request.Response.Task;
            return await Task.WhenAny(response, Task.Delay(timeLimit)) == response ? response.Result : null;
        }
    }

    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        internal TaskCompletionSource<ValueSet> Response { get; } = new TaskCompletionSource<ValueSet>(TaskCreationOptions.RunContinuationsAsynchronously);

        public ValueSet Message { get; }

        public Task<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            Response.TrySetResult(message);
            return Task.FromResult(AppServiceResponseStatus.Success);
        }
    }

    public sealed class AppServiceDeferral
    {
        /// <summary>
        /// Does nothing; in Windows it marks the handler's async work done, while here only
        /// SendResponseAsync or the time limit ends the wait.
        /// </summary>
        public void Complete() { }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }

        public AppServiceDeferral GetDeferral() => new AppServiceDeferral();
    }
}
