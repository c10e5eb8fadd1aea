/*
 * Holds a three-part version number (major, minor, revision). It can come from the launcher's
 * built-in constants, from a JSON string or from a UTF-8 JSON file, and can be written back to a
 * file as JSON, all through DataContractJsonSerializer. Comparison packs the parts into one
 * integer through ToInt and subtracts. The read helpers return null on any failure.
 */
using System;
using System.Text;

using System.Runtime.Serialization.Json;
using System.IO;

namespace CVLauncher
{
    public class VersionInfo : IComparable<VersionInfo>
    {
        #region "Fields"

        /// <summary>
        /// DataContractJsonSerializer does not run this initializer, so a parsed object whose JSON
        /// lacks this member keeps null here, which ToString and CompareTo check for.
        /// </summary>
        public Master_Version master_version { get; set; } = new Master_Version();

        #endregion
        #region "Constants"

        /// <summary>
        /// The launcher's own version, 0.0.4, which packs through ToInt to 4.
        /// </summary>
        private const int Launcher_Major    = 0;
        private const int Launcher_Minor    = 0;
        private const int Launcher_Revision = 4;

        #endregion

        #region "Methods"
        public override string ToString()
        {
            if (master_version == null)
            {
                return base.ToString();
            }

            return String.Format("{0}.{1}.{2}", master_version.major, master_version.minor, master_version.revision);
        }

        public int ToInt
        {
            // Minor and revision are zero-padded to three digits, so 1.2.34 becomes "1002034", or
            // 1002034. Ordering only holds while both fit in three digits.
            get { return Int32.Parse(String.Format("{0:d}{1:d3}{2:d3}", master_version.major, master_version.minor, master_version.revision)); }
        }

        public static VersionInfo CreateFromJson(string json)
        {
            // Malformed JSON or any other exception is swallowed and null is returned; a
            // non-VersionInfo result also becomes null through the as cast.
            try
            {
                DataContractJsonSerializer obj_ser = new DataContractJsonSerializer(typeof(VersionInfo));

                using (MemoryStream memstrm = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return obj_ser.ReadObject(memstrm) as VersionInfo;
                }
            }
            catch (Exception)
            {
                ;
            }

            return null;
        }

        public static VersionInfo CreateLocalLauncher()
        {
            VersionInfo local_ver_data = new VersionInfo();

            local_ver_data.master_version.major     = VersionInfo.Launcher_Major;
            local_ver_data.master_version.minor     = VersionInfo.Launcher_Minor;
            local_ver_data.master_version.revision  = VersionInfo.Launcher_Revision;

            return local_ver_data;
        }

        /// <summary>
        /// Returns true when writing failed and false on success. FileMode.Create replaces any
        /// existing file.
        /// </summary>
        public Boolean WriteJson(string fpath)
        {
            DataContractJsonSerializer obj_ser = new DataContractJsonSerializer(typeof(VersionInfo));

            try
            {
                using (FileStream fstrm = new FileStream(fpath, FileMode.Create))
                {
                    obj_ser.WriteObject(fstrm, this);
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        public static VersionInfo CreateFromLocalJson(string fpath)
        {
            // A missing file gives null before any read is tried.
            if (!File.Exists(fpath))
            {
                return null;
            }

            try
            {
                string fconts;
                using (StreamReader sread = new StreamReader(fpath, Encoding.UTF8))
                {
                    fconts = sread.ReadToEnd();
                }

                DataContractJsonSerializer obj_ser = new DataContractJsonSerializer(typeof(VersionInfo));

                using (MemoryStream memstrm = new MemoryStream(Encoding.UTF8.GetBytes(fconts)))
                {
                    return obj_ser.ReadObject(memstrm) as VersionInfo;
                }
            }
            catch (Exception)
            {
                ;
            }

            return null;
        }

        public int CompareTo(VersionInfo other)
        {
            if (master_version == null || other.master_version == null)
            {
                throw new ArgumentException();
            }

            // The sign gives the order; for example, 0.0.4 against 1.0.0 gives 4 - 1000000, a
            // negative value.
            return this.ToInt - other.ToInt;
        }

        #endregion

        #region "Subclasses"

        public class Master_Version
        {
            public int major    { get; set; }
            public int minor    { get; set; }
            public int revision { get; set; }
        }

        #endregion
    }
}
