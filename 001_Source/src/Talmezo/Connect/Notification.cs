/*
 * Holds a description and up to three key/value pairs; the second and third pairs default to empty
 * strings. Subscriber and SubscriberDictionary turn it into JSON with JsonConverter.ToJson before
 * sending, and NotifyAll records Description in the trace.
 */
namespace Talmezo.Connect
{
    class Notification
    {
        public string Description { get; protected set; }
        public string Key { get; protected set; }
        public string Value { get; protected set; }
        public string Key2 { get; protected set; }
        public string Value2 { get; protected set; }
        public string Key3 { get; protected set; }
        public string Value3 { get; protected set; }

        public Notification(string description, 
                            string key, string value,
                            string key2 = "", string value2 = "",
                            string key3 = "", string value3 = "")
        {
            this.Description = description;

            this.Key = key;
            this.Value = value;

            this.Key2 = key2;
            this.Value2 = value2;

            this.Key3 = key3;
            this.Value3 = value3;
        }
    }
}
