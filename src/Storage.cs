/*
 * Stores objects as JSON files in the plugin data directory. Storage<T> loads its file when it is
 * created, using a new T when the file is missing or holds null, and writes the file back at once.
 * ListStorage keeps per-order records in a Storage<List<T>> keyed by orderId, and rewrites the
 * whole file after each change, except AddData with sync false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api;

namespace Resto.Front.Api.SolvaniaPugin
{
    public class Storage<T> where T: class, new()
    {
        private string filename;
        private T data;
        /// <summary>
        /// The lock only serialises file writes; reading data or changing the list is not locked.
        /// </summary>
        private object lock_obj = new object();

        public Storage(string filename)
        {
            this.filename = filename;

            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);

            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new T();
                }
            }

            // Writing right after loading creates the file when it did not exist.
            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), this.filename), JsonConvert.SerializeObject(this.data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item, bool sync = true)
        {
            storage.GetData().Add(item);
            if(sync)
                Save(item.orderId);

        }

        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        /// <summary>
        /// LastOrDefault means that when several records share an order id, the one added most
        /// recently wins.
        /// </summary>
        internal T GetData(Guid OrderId)
        {
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        public void Sync(Guid orderId)
        {
        }

        /// <summary>
        /// Sync runs only when an order id is given, and always after the file has been written.
        /// </summary>
        public void Save(Guid? orderId = null)
        {
            storage.Save();
            if (orderId != null)
            {
                Sync(orderId.Value);
            }
        }

        internal void RemoveAllData()
        { 
            storage.RemoveAllData();
        }
    }
}
