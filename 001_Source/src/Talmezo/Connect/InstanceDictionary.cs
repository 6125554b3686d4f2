/*
 * Keeps running application instances keyed by their generated instance id and drops each one when
 * it raises Closed. Executable instances close on process exit or a failed launch; CloseAll stops
 * every instance, which also removes it.
 */
namespace Talmezo.Connect
{
    using System;
    using System.Collections.Concurrent;

    class InstanceDictionary : ConcurrentDictionary<String, AppInstance>
    {
        public InstanceDictionary()
            : base()
        {
        }

        public void StartInstance(ServerData data, ConnectApp prototype, string lessonID, string sbid, int hwndParent)
        {
            //
            //  Create the instance, cache any required metadata, and start it.
            //
            var instance = new AppInstance(data, prototype, lessonID, sbid, hwndParent);

            // Subscribed and added before Start, because a failed Start calls Stop, which raises
            // Closed and must find the entry to remove it.
            instance.Closed += OnInstanceClosed;

            this.TryAdd(instance.InstanceID, instance);

            instance.Start();
        }

        public void CloseAll()
        {
            // Values is a snapshot copy, so removals triggered by Stop do not disturb this loop.
            foreach (var instance in this.Values)
            {
                instance.Stop();
            }
        }

        protected void OnInstanceClosed(object sender, EventArgs e)
        {
            // Only AppInstance senders are handled; the handler is detached so an instance is
            // removed only once.
            if (sender is AppInstance)
            {
                var instance = sender as AppInstance;

                //
                //  Unsubscribe from the event handler.
                //
                instance.Closed -= OnInstanceClosed;

                //
                //  Remove the instance from the list.
                //
                if (this.ContainsKey(instance.InstanceID) == true)
                {
                    this.TryRemove(instance.InstanceID, out instance);
                }
            }
        }
    }
}
