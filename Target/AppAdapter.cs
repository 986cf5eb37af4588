/*
 * Reads one identifier value from a target device over a TargetConnection and keeps it in
 * BUILD_GUID. The constructor resolves the schema tag once from the given SchemaObject, and
 * ReadParams then fetches and decodes it. Remove drops the connection and tag, so later reads
 * return false.
 */
using System;
using System.Collections.Generic;

using Seal.Schema;

namespace Seal.Target
{
    public class AppAdapter
    {
        /// <summary>
        /// The current connection
        /// </summary>
        private TargetConnection _connection;
        /// <summary>
        /// Current object id
        /// </summary>
        private SchemaObject _object;

        // Objects
        private SchemaRtuTag _tagBuildGUID;

        private UInt32 _flagsFwOption;

        // Params
        public Guid BUILD_GUID = Guid.Empty;

        /// <summary>
        ///  Constructor
        /// </summary>
        public AppAdapter(TargetConnection connection, SchemaObject obj)
        {
            this._connection = connection;

            // Ref id in schema
            if (obj != null)
            {
                this._object = obj;

                // The tag is resolved only when a schema object is given. With a null object it
                // stays null and ReadParams returns false.
                this._tagBuildGUID = this._object.ModelReference.GetTag(this._object.GetFieldTagName("SID"));
            }
        }

        public bool ReadParams()
        {
            bool result = false;

            if (this._connection != null)
            {
                if (this._tagBuildGUID != null)
                {
                    Queue<Seal.Modbus.IModbusQueueItem> requests = new Queue<Seal.Modbus.IModbusQueueItem>();

                    this._tagBuildGUID.EnqueueRequests(requests);

                    // Only a tag that produces exactly one request is read. With zero or several,
                    // BUILD_GUID keeps its previous value (Guid.Empty at first) and the result
                    // stays false.
                    if (requests.Count == 1)
                    {
                        var r = requests.Dequeue();
                        this._connection.QueueReadRequest(r);
                        this.BUILD_GUID = Modbus.ModbusHelper.GetRegGuid(r.GetReadBuffer());

                        result = true;
                    }
                }

                if (result)
                {
                    Console.WriteLine(String.Format("GUID: {0}", this.BUILD_GUID.ToString()));
                }
            }

            return result;
        }

        /// <summary>
        /// Remove references and data
        /// </summary>
        public void Remove()
        {
            this._connection = null;

            this._tagBuildGUID = null;
        }
    }
}
