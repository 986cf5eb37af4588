/*
 * Reads and writes GSM access-point (APN) settings on a target: the APN name, user name and
 * password, and an automatic-APN bit held in a SIM flags word. The constructor resolves bit masks
 * from schema symbols and resolves the schema tags once. ReadParams fills the public fields and
 * the private flag words, and WriteParams writes them back, so WriteParams needs a prior
 * ReadParams to keep the other flag bits. Remove drops the connection and the SIM and APN tags,
 * after which both read and write return false.
 */
using System;

using Seal.Schema;

namespace Seal.Target
{
    public class GsmAdapter
    {
        /// <summary>
        /// The current connection
        /// </summary>
        private TargetConnection _connection;
        /// <summary>
        /// Current object id
        /// </summary>
        private SchemaObject _object;

        // Symbol values
        private UInt32 _flagSimAutoApn;
        /// <summary>
        /// Bit masks taken from schema symbols. ReadParams tests the auto-APN mask and WriteParams
        /// sets or clears it, while the ICCID mask is only ever set.
        /// </summary>
        private UInt32 _flagSimIccid;

        // Objects
        private SchemaRtuTag _tagOptFlags;
        private SchemaRtuTag _tagSimFlags;

        private SchemaRtuTag _tagApnName;
        private SchemaRtuTag _tagApnUsername;
        private SchemaRtuTag _tagApnPassword;

        /// <summary>
        /// Raw flag words as last read from the device, kept so that WriteParams changes only the
        /// masked bits.
        /// </summary>
        private UInt32 _flagsOpt;
        private UInt32 _flagsSim;

        // Params
        public Boolean IsApnAutoEnabled;
        /// <summary>
        /// IsApnAuthEnabled is derived from whether a user name was read. On write, it decides
        /// whether the user name and password are sent or cleared.
        /// </summary>
        public Boolean IsApnAuthEnabled;
        public String ApnName;
        public String ApnUserName;
        public String ApnPassword;

        /// <summary>
        ///  Constructor
        /// </summary>
        public GsmAdapter(TargetConnection connection, SchemaObject obj)
        {
            // With a null object the masks stay 0 and every tag stays null, so read and write both
            // succeed without touching the device.
            this._connection = connection;

            // Ref id in schema
            if (obj != null)
            {
                this._object = obj;

                this._flagSimAutoApn = obj.GetSymbolValue("GSM.SIM.APN.AUTO");
                this._flagSimIccid = obj.GetSymbolValue("GSM.SIM.ICCID");

                this._tagOptFlags = this._object.ModelReference.GetTag(this._object.GetFieldTagName("OPTIONS"));
                this._tagSimFlags = this._object.ModelReference.GetTag(this._object.GetFieldTagName("SIM"));

                this._tagApnName = this._object.ModelReference.GetTag(this._object.GetFieldTagName("APN", "NAME"));
                this._tagApnUsername = this._object.ModelReference.GetTag(this._object.GetFieldTagName("APN", "USERNAME"));
                this._tagApnPassword = this._object.ModelReference.GetTag(this._object.GetFieldTagName("APN", "PASSWORD"));
            }
        }

        public bool ReadParams()
        {
            bool result = false;

            if (this._connection != null)
            {
                // Starts true once a connection exists. Each failed typed read clears it, but the
                // remaining tags are still read.
                result = true;

                if (this._tagSimFlags != null && this._tagOptFlags != null)
                {
                    this._connection.QueueReadRequest(this._tagSimFlags.GetRequest());
                    if (!this._tagOptFlags.TryGetValueU32(out this._flagsOpt))
                    {
                        result = false;
                    }
                    if (!this._tagSimFlags.TryGetValueU32(out this._flagsSim))
                    {
                        result = false;
                    }
                }

                if (this._tagApnName != null)
                {
                    this._connection.QueueReadRequest(this._tagApnName.GetRequest());
                    if (!this._tagApnName.TryGetValueLString(out this.ApnName))
                    {
                        result = false;
                    }
                }

                if (this._tagApnUsername != null)
                {
                    this._connection.QueueReadRequest(this._tagApnUsername.GetRequest());
                    if (!this._tagApnUsername.TryGetValueLString(out this.ApnUserName))
                    {
                        result = false;
                    }
                }

                if (this._tagApnPassword != null)
                {
                    this._connection.QueueReadRequest(this._tagApnPassword.GetRequest());
                    if (!this._tagApnPassword.TryGetValueLString(out this.ApnPassword))
                    {
                        result = false;
                    }
                }

                // The flags are derived only when every read succeeded, so a failed read leaves
                // the previous values. Auto-APN needs all mask bits set: with mask 0x4, flags 0x6
                // gives true and flags 0x2 gives false.
                if (result)
                {
                    this.IsApnAutoEnabled = ((this._flagsSim & this._flagSimAutoApn) == this._flagSimAutoApn);

                    this.IsApnAuthEnabled = (this.ApnUserName != null);
                }
            }

            return result;
        }

        public bool WriteParams()
        {
            bool result = false;

            if (this._connection != null)
            {
                result = true;

                if (this._tagSimFlags != null && this._tagOptFlags != null)
                {
                    // Example with auto mask 0x4, ICCID mask 0x8 and read flags 0x1: enabled gives
                    // 0x1|0x4|0x8 = 0xD, and disabled gives 0x1|0x8 = 0x9.
                    if (this.IsApnAutoEnabled)
                    {
                        this._flagsSim |= this._flagSimAutoApn;
                    }
                    else
                    {
                        this._flagsSim &= ~this._flagSimAutoApn;
                    }

                    // The ICCID bit is set on every write, regardless of what was read.
                    this._flagsSim |= this._flagSimIccid;

                    this._tagOptFlags.SetValue(this._flagsOpt);
                    this._tagSimFlags.SetValue(this._flagsSim);
                    // Each failed write clears the result, but the remaining writes are still
                    // queued.
                    if (!this._connection.QueueWriteRequest(this._tagSimFlags.GetRequest()))
                    {
                        result = false;
                    }
                }

                if (this._tagApnName != null)
                {
                    this._tagApnName.SetValue(this.ApnName);
                    if (!this._connection.QueueWriteRequest(this._tagApnName.GetRequest()))
                    {
                        result = false;
                    }
                }

                if (this._tagApnUsername != null)
                {
                    // With authentication off, null is written to both the user name and the
                    // password rather than the held strings, so the device values are cleared.
                    if (this.IsApnAuthEnabled)
                    {
                        this._tagApnUsername.SetValue(this.ApnUserName);
                    }
                    else
                    {
                        this._tagApnUsername.SetValue(null);
                    }
                    if (!this._connection.QueueWriteRequest(this._tagApnUsername.GetRequest()))
                    {
                        result = false;
                    }
                }

                if (this._tagApnPassword != null)
                {
                    if (this.IsApnAuthEnabled)
                    {
                        this._tagApnPassword.SetValue(this.ApnPassword);
                    }
                    else
                    {
                        this._tagApnPassword.SetValue(null);
                    }
                    if (!this._connection.QueueWriteRequest(this._tagApnPassword.GetRequest()))
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        public void Remove()
        {
            // With the connection null, ReadParams and WriteParams return false at once. The
            // public fields keep their last values.
            this._connection = null;

            this._tagSimFlags = null;

            this._tagApnName = null;
            this._tagApnUsername = null;
            this._tagApnPassword = null;
        }
    }
}
