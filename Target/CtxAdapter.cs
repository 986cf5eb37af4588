/*
 * Reads device and SIM identity values (firmware option flags, modem IMEI, ICCID, IMSI, SPN, GID)
 * from a target over a TargetConnection, and can clear the stored IMSI. The constructor resolves
 * each schema tag once from the SchemaObject. ReadParams then queues a read for each resolved tag
 * and copies the decoded value into a field, while ResetImsiParam reads and then overwrites the
 * IMSI tag. Tags that were not found stay null and are skipped. Remove drops the connection and
 * tags, after which ReadParams and ResetImsiParam return false.
 */
using System;
using System.Collections.Generic;

using Seal.Schema;

namespace Seal.Target
{
    public class CtxAdapter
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
        private SchemaRtuTag _tagFwOption;

        private SchemaRtuTag _tagModemIMEI;

        private SchemaRtuTag _tagSimICCID;
        private SchemaRtuTag _tagSimIMSI;
        private SchemaRtuTag _tagSimSPN;
        private SchemaRtuTag _tagSimGID;

        private SchemaRtuTag _tagCellMCC;
        private SchemaRtuTag _tagCellMNC;
        private SchemaRtuTag _tagCellCID;
        private SchemaRtuTag _tagCellRAT;

        /// <summary>
        /// Firmware option bit flags, filled by ReadParams from the DEF.FW.OPT tag.
        /// </summary>
        private UInt32 _flagsFwOption;

        // Params
        public String MODEM_IMEI;

        public String SIM_ICCID;
        public String SIM_IMSI;
        public String SIM_SPN;
        /// <summary>
        /// Starts at 0xff and is replaced only when the GID tag yields exactly one request. It is
        /// printed as hex, so the default shows as FF.
        /// </summary>
        public UInt64 SIM_GID = 0xff;

        /// <summary>
        ///  Constructor
        /// </summary>
        public CtxAdapter(TargetConnection connection, SchemaObject obj)
        {
            this._connection = connection;

            // Ref id in schema
            if (obj != null)
            {
                // With a null object every tag stays null, so ReadParams reads nothing and still
                // returns true when a connection exists.
                this._object = obj;

                this._tagFwOption = this._object.ModelReference.GetTag(this._object.GetFieldTagName("DEF.FW.OPT"));
                this._tagModemIMEI = this._object.ModelReference.GetTag(this._object.GetFieldTagName("DEF.IMEI"));

                this._tagSimICCID = this._object.ModelReference.GetTag(this._object.GetFieldTagName("REC.GSM.ICCID"));
                this._tagSimIMSI = this._object.ModelReference.GetTag(this._object.GetFieldTagName("REC.GSM.IMSI"));
                this._tagSimSPN = this._object.ModelReference.GetTag(this._object.GetFieldTagName("GSM.SPN"));
                this._tagSimGID = this._object.ModelReference.GetTag(this._object.GetFieldTagName("GSM.GID"));
            }
        }

        public bool ReadParams()
        {
            bool result = false;

            if (this._connection != null)
            {
                // Starts true once a connection exists. Each failed typed read below clears it,
                // but later tags are still read, so one bad value does not stop the others.
                result = true;

                if (this._tagFwOption != null)
                {
                    this._connection.QueueReadRequest(this._tagFwOption.GetRequest());
                    if (!this._tagFwOption.TryGetValueU32(out this._flagsFwOption))
                    {
                        result = false;
                    }
                }

                if (this._tagModemIMEI != null)
                {
                    // The IMEI is decoded straight from the request's read buffer rather than
                    // through a typed getter, so it never clears the result.
                    Modbus.ModbusTagRequest r = this._tagModemIMEI.GetRequest();
                    this._connection.QueueReadRequest(r);
                    this.MODEM_IMEI = Modbus.ModbusHelper.GetRegIMEI_ID(r.GetReadBuffer());
                }

                if (this._tagSimICCID != null)
                {
                    this._connection.QueueReadRequest(this._tagSimICCID.GetRequest());
                    if (!this._tagSimICCID.TryGetValueLString(out this.SIM_ICCID))
                    {
                        result = false;
                    }
                }

                if (this._tagSimIMSI != null)
                {
                    this._connection.QueueReadRequest(this._tagSimIMSI.GetRequest());
                    if (!this._tagSimIMSI.TryGetValueLString(out this.SIM_IMSI))
                    {
                        result = false;
                    }
                }

                if (this._tagSimSPN != null)
                {
                    this._connection.QueueReadRequest(this._tagSimSPN.GetRequest());
                    if (!this._tagSimSPN.TryGetValueLString(out this.SIM_SPN))
                    {
                        result = false;
                    }
                }

                if (this._tagSimGID != null)
                {
                    Queue<Seal.Modbus.IModbusQueueItem> requests = new Queue<Seal.Modbus.IModbusQueueItem>();

                    this._tagSimGID.EnqueueRequests(requests);

                    // As with the IMEI, the GID is decoded from the raw buffer and does not affect
                    // the result. Only a tag yielding exactly one request is read.
                    if (requests.Count == 1)
                    {
                        var r = requests.Dequeue();
                        this._connection.QueueReadRequest(r);
                        this.SIM_GID = Modbus.ModbusHelper.GetRegSIM_GID(r.GetReadBuffer());
                    }
                }

                // Values are printed only when every typed read succeeded. A null string is
                // skipped, while GID is always printed with at least two hex digits (for example
                // 0x0A prints 0A).
                if (result && this.MODEM_IMEI != null)
                {
                    Console.WriteLine(String.Format("IMEI: {0}", this.MODEM_IMEI));
                }

                if (result && this.SIM_ICCID != null)
                {
                    Console.WriteLine(String.Format("ICCID: {0}", this.SIM_ICCID));
                }

                if (result && this.SIM_IMSI != null)
                {
                    Console.WriteLine(String.Format("IMSI: {0}", this.SIM_IMSI));
                }

                if (result && this.SIM_SPN != null)
                {
                    Console.WriteLine(String.Format("SPN: {0}", this.SIM_SPN));
                }

                if (result)
                {
                    Console.WriteLine(String.Format("GID: {0}", this.SIM_GID.ToString("X2")));
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the IMSI first so its value before clearing is captured, then writes a null value
        /// to the same tag. The write is attempted even if the read failed, and either failure
        /// makes the result false. ICCID and SPN are not read here, so the printout shows values
        /// left by an earlier ReadParams, or N/A.
        /// </summary>
        public bool ResetImsiParam()
        {
            bool result = false;

            if (this._connection != null)
            {
                result = true;

                if (this._tagSimIMSI != null)
                {
                    this._connection.QueueReadRequest(this._tagSimIMSI.GetRequest());
                    if (!this._tagSimIMSI.TryGetValueLString(out this.SIM_IMSI))
                    {
                        result = false;
                    }

                    this._tagSimIMSI.SetValue(null);
                    if (!this._connection.QueueWriteRequest(this._tagSimIMSI.GetRequest()))
                    {
                        result = false;
                    }
                }

                if (result)
                {
                    if (this.SIM_ICCID != null)
                    {
                        Console.WriteLine(String.Format("ICCID: {0}", this.SIM_ICCID));
                    }
                    else
                    {
                        Console.WriteLine("ICCID: N/A");
                    }

                    if (this.SIM_IMSI != null)
                    {
                        Console.WriteLine(String.Format("IMSI: {0}", this.SIM_IMSI));
                    }
                    else
                    {
                        Console.WriteLine("IMSI: N/A");
                    }

                    if (this.SIM_SPN != null)
                    {
                        Console.WriteLine(String.Format("SPN: {0}", this.SIM_SPN));
                    }
                    else
                    {
                        Console.WriteLine("SPN: N/A");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Requires a resolved firmware option tag. If the constructor found none or Remove has
        /// run, the field is null and this call throws NullReferenceException.
        /// </summary>
        public Seal.Modbus.ModbusTagRequest GetFwOptionRequest()
        {
            return this._tagFwOption.GetRequest();
        }

        public void Remove()
        {
            // Once the connection is null, ReadParams and ResetImsiParam return false without
            // touching any tag. The public value fields keep their last values.
            this._connection = null;

            this._tagFwOption = null;

            this._tagModemIMEI = null;

            this._tagSimICCID = null;
            this._tagSimIMSI = null;
            this._tagSimSPN = null;
            this._tagSimGID = null;

            this._tagCellMCC = null;
            this._tagCellMNC = null;
            this._tagCellCID = null;
            this._tagCellRAT = null;
        }
    }
}
