/*
 * Reads identification attributes of a MODEL element into a SchemaInfoCode plus a target name and
 * label, and derives from them a file name, a revision label and a description. MachineId, Code,
 * Revision, Model, Target and Label are required; when all are present the header is legal and the
 * derived strings are built, otherwise both labels become "UNDEF". The comparison methods consult
 * the SchemaInfoCode only for a legal header, and WriteAttributesToXml writes part of the data
 * back as attributes.
 */
using System.Text;
using System.Xml;

namespace Seal.Schema
{
    public class SchemaModelHeader
    {

        #region ReadOnly attributes

        public SchemaInfoCode Info
        {
            get { return _info; }
        }

        #endregion

        public SchemaModelHeader(XmlNode xnode)
        {
            // _info is created even for a null node, so Info is not null before Remove; a null
            // node leaves IsLegal false and all strings null.
            _info = new SchemaInfoCode();

            if (xnode != null)
            {
                XmlElement node = xnode as XmlElement;
                XmlAttribute at;
                bool error = false;

                at = node.Attributes["MachineId"];
                if ((at != null) && (at.Value != null))
                {
                    _info.HW_CODE = SchemaHelper.ParseS32(at.Value);
                }
                else
                {
                    error = true;
                }

                at = node.Attributes["Code"];
                if ((at != null) && (at.Value != null))
                {
                    _info.FW_CODE = SchemaHelper.ParseCode(at.Value);
                }
                else
                {
                    error = true;
                }

                at = node.Attributes["Revision"];
                if ((at != null) && (at.Value != null))
                {
                    _info.FW_REVISION = SchemaHelper.ParseVersion(at.Value);
                }
                else
                {
                    error = true;
                }

                // Build is optional, and without it FW_BUILD is not assigned here.
                at = node.Attributes["Build"];
                if ((at != null) && (at.Value != null))
                {
                    _info.FW_BUILD = SchemaHelper.ParseVersion(at.Value);
                }

                at = node.Attributes["Model"];
                if ((at != null) && (at.Value != null))
                {
                    _info.FW_MODEL = SchemaHelper.ParseVersion(at.Value);
                }
                else
                {
                    error = true;
                }

                // A missing or empty Option is stored as -1.
                at = node.Attributes["Option"];
                if ((at != null) && (at.Value != null) && (at.Value != string.Empty))
                {
                    _info.OPTIONS = SchemaHelper.ParseS32(at.Value);
                }
                else
                {
                    _info.OPTIONS = -1;
                }

                // Target and Label must also be non-empty, while the numeric attributes only need
                // to exist.
                at = node.Attributes["Target"];
                if ((at != null) && (at.Value != null) && (at.Value != string.Empty))
                {
                    TargetName = at.Value;
                }
                else
                {
                    error = true;
                }

                at = node.Attributes["Label"];
                if ((at != null) && (at.Value != null) && (at.Value != string.Empty))
                {
                    TargetLabel = at.Value;
                }
                else
                {
                    error = true;
                }

                // Optional; without it GenerationTimestamp stays 0 and the description carries no
                // time.
                at = node.Attributes["Generated"];
                if ((at != null) && (at.Value != null) && (at.Value != string.Empty))
                {
                    GenerationTimestamp = SchemaHelper.ParseTimestamp(at.Value);
                }

                if (!error)
                {
                    // FileName is set only for a legal header; for an illegal one it stays null,
                    // so SchemaModel's file-name check cannot match any path.
                    FileName = createFileName();

                    // Both are still null at this point in a new object, so a legal header always
                    // gets derived values.
                    if (RevisionLabel == null)
                    {
                        RevisionLabel = createRevisionLabel();
                    }

                    if (Description == null)
                    {
                        Description = createDescription();
                    }

                    IsLegal = true;
                }
                else
                {
                    RevisionLabel = "UNDEF";
                    Description = "UNDEF";
                }
            }
        }

        /// <summary>
        /// Writes Target and Label when set, always writes Code, Revision and Model, and writes
        /// Option only when FW_OPTION is not negative; MachineId, Build and Generated are not
        /// written.
        /// </summary>
        public void WriteAttributesToXml(XmlNode xml)
        {
            if ((xml != null) && (_info != null))
            {
                XmlDocument xdoc = xml.OwnerDocument;
                XmlElement node = xml as XmlElement;
                XmlAttribute at;

                if (TargetName != null)
                {
                    at = xdoc.CreateAttribute("Target");
                    at.Value = TargetName;
                    node.Attributes.Append(at);
                }

                if (TargetLabel != null)
                {
                    at = xdoc.CreateAttribute("Label");
                    at.Value = TargetLabel;
                    node.Attributes.Append(at);
                }

                at = xdoc.CreateAttribute("Code");
                at.Value = SchemaHelper.StringCode(_info.FW_CODE);
                node.Attributes.Append(at);

                at = xdoc.CreateAttribute("Revision");
                at.Value = SchemaHelper.StringVersion(_info.FW_REVISION);
                node.Attributes.Append(at);

                at = xdoc.CreateAttribute("Model");
                at.Value = SchemaHelper.StringVersion(_info.FW_MODEL);
                node.Attributes.Append(at);

                // optional attribute
                if (_info.FW_OPTION >= 0)
                {
                    at = xdoc.CreateAttribute("Option");
                    at.Value = _info.FW_OPTION.ToString();
                    node.Attributes.Append(at);
                }
            }
        }

        /// <summary>
        /// Returns -6 unless both headers are legal; otherwise SchemaInfoCode.CompareVersion
        /// decides.
        /// </summary>
        public int CompareRevision(SchemaModelHeader header)
        {
            if (IsLegal && (header != null) && header.IsLegal)
            {
                return Info.CompareVersion(header.Info);
            }
            return -6;
        }

        /// <summary>
        /// The SchemaInfoCode overloads need only this header to be legal and the argument to be
        /// non-null; otherwise they return -6.
        /// </summary>
        public int CompareBuildRevision(SchemaInfoCode info)
        {
            if (IsLegal && (info != null))
            {
                return Info.CompareBuildRevision(info);
            }
            return -6;
        }

        public int CompareRevision(SchemaInfoCode info)
        {
            if (IsLegal && (info != null))
            {
                return Info.CompareVersion(info);
            }
            return -6;
        }

        public int CompareOptions(SchemaInfoCode info)
        {
            if (IsLegal && (info != null))
            {
                return Info.CompareOptions(info);
            }
            return -6;
        }

        /// <summary>
        /// Clears the info and the text fields; FileName and GenerationTimestamp keep their values.
        /// </summary>
        public void Remove()
        {
            IsLegal = false;

            if (_info != null)
            {
                _info.Clear();
                _info = null;
            }

            TargetName = null;
            TargetLabel = null;
            RevisionLabel = null;
            Description = null;
        }

        /// <summary>
        /// Builds "rtu_", then the revision text from AppendRevision, then ".xml", the name
        /// SchemaModel compares with a reloaded path; gives "UNDEF" only when _info is null.
        /// </summary>
        private string createFileName()
        {
            StringBuilder sb = new StringBuilder();

            if (_info != null)
            {
                sb.Append("rtu_");
                _info.AppendRevision(sb);
                sb.Append(".xml");
            }
            else
            {
                sb.Append("UNDEF");
            }
            return sb.ToString();
        }

        private string createLabel(string label)
        {
            if (label == null)
            {
                StringBuilder sb = new StringBuilder();
                _info.AppendMachineLabel(sb);
                return sb.ToString();
            }
            return label;
        }

        /// <summary>
        /// TargetLabel directly followed by the info's release label, with no separator added here.
        /// </summary>
        private string createRevisionLabel()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(TargetLabel);
            _info.AppendReleaseLabel(sb);

            return sb.ToString();
        }

        /// <summary>
        /// Starts with TargetLabel, or with "Machine" plus the machine label when no label is set,
        /// then adds the release label, " Model" with the model label, and last the time from
        /// ConvertEpochToDatetime when GenerationTimestamp is positive.
        /// </summary>
        private string createDescription()
        {
            StringBuilder sb = new StringBuilder();

            if (TargetLabel == null)
            {
                sb.Append("Machine");
                _info.AppendMachineLabel(sb);
            }
            else
            {
                sb.Append(TargetLabel);
            }
            _info.AppendReleaseLabel(sb);

            sb.Append(" Model");
            _info.AppendModelLabel(sb);

            if (GenerationTimestamp > 0)
            {
                sb.Append(" ");
                sb.Append(SchemaHelper.ConvertEpochToDatetime(GenerationTimestamp).ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// In this class, these fields are assigned only by the constructor and cleared by Remove.
        /// </summary>
        private SchemaInfoCode _info;
        public bool IsLegal;
        public string FileName;

        public string TargetName;
        public string TargetLabel;
        public string RevisionLabel;
        public string Description;
        public int GenerationTimestamp;
    }
}
