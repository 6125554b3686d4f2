namespace Talmezo.Connect
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml;
    using Talmezo.Persistence;

    /// <summary>
    /// The COM class interface is suppressed, so COM clients reach this type only through
    /// IAppDictionary.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("FA2AE0E9-DE55-421B-80A2-BF6BD1F287F1")]
    public class AppDictionary : ConcurrentDictionary<int, ConnectApp>, IAppDictionary
    {
        public AppDictionary()
            : base()
        {
        }

        //  We can't construct the dictionary with a constructor like this
        //  because this particular dictionary is exported for COM and in
        //  order to do that it has to have a default constructor to start with.
        public AppDictionary(PersistedPropertiesCollection projectProps) : base()
        {
            // With null properties the dictionary stays empty.
            if(projectProps != null)
            {
                PersistedPropertiesCollection connectProps = projectProps.GetPPC("General", new PersistedPropertiesCollection("properties"))
                                                                         .GetPPC("Connect", new PersistedPropertiesCollection("properties"));

                ChildElementCollection appsCEC = connectProps.GetCEC("Apps", new ChildElementCollection("children"));

                for (int i = 0; i < appsCEC.Count(); i++)
                {
                    var app = new ConnectApp(i, (PersistedPropertiesCollection)appsCEC[i]);
                    this.TryAdd(i, app);
                }

                string localAppsFilename;
                // The local apps file lives in the user's Personal (Documents) folder and adds to
                // the project apps; it never replaces them.
                localAppsFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "impressionconnect.localapps.xml");
                if(File.Exists(localAppsFilename) == true)
                {
                    int count;
                    count = appsCEC.Count();

                    try
                    {
                        XmlDocument doc;
                        doc = new XmlDocument();
                        // With no resolver, loading never fetches external DTDs or entities.
                        doc.XmlResolver = null;

                        // If the file fails partway, entries added before the failure stay in the
                        // dictionary.
                        doc.Load(localAppsFilename);
                        appsCEC = ChildElementCollection.FromXml(doc.DocumentElement);
                        for (int i = 0; i < appsCEC.Count(); i++)
                        {
                            // With 3 project apps, the first local app gets key 3.
                            var app = new ConnectApp(i + count, (PersistedPropertiesCollection)appsCEC[i]);
                            this.TryAdd(i + count, app);
                        }
                    }
                    catch
                    {
                        //  The user should edit this file temporarily and keep
                        //  a backup.  For us, if this is bad we ignore it and move
                        //  on ... no apps can come from this.
                    }
                }
            }
        }

        //  Note that the implementation puts things in a different order
        //  than the interface requires (I think that's ok).  That's why
        //  we needed a cast on the constructors.
        ConnectApp IAppDictionary.Item(int index)
        {
            // Throws KeyNotFoundException for an index with no entry.
            return this[index];
        }

        int IAppDictionary.Length
        {
            get { return this.Count; }
        }

        IEnumerator IAppDictionary.GetEnumerator()
        {
            // Yields KeyValuePair<int, ConnectApp> items, not bare ConnectApp values.
            return this.GetEnumerator();
        }
    }
}
