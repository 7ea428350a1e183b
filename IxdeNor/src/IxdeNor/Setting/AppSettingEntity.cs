/*
 * Holds the application-wide settings and stores them as one JSON file under
 * AppScope.APPLICATION_DATA_PATH, using DataContractJsonSerializer. Read loads an instance through
 * Parse, and Write saves the current instance through ToJson, overwriting the file. Read returns
 * null when the folder or the file is missing or the content does not parse, so callers must
 * supply defaults themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace IxdeNor.Setting
{
    /// <summary>
    /// Stored in the JSON as its integer value: NONE is 0, SERVER is 1 and CLIENT is 2. Reordering
    /// the members changes the meaning of saved files.
    /// </summary>
    public enum DEFAULT_CONNECTION
    {
        NONE,
        SERVER,
        CLIENT
    }

    /// <summary>
    /// Only DataMember fields are written and read. Deserializing runs no constructor or field
    /// initializer, so a member absent from the file keeps its type default, such as null or 0,
    /// rather than the initializer.
    /// </summary>
    [DataContract]
    public class AppSettingEntity
    {
        const string FILE_NAME = "Setting.json";
        public const int DEFAULT_PORT = 54321;

        [DataMember]
        public DEFAULT_CONNECTION DefaultConnection;
        [DataMember]
        public int ShownInformation;

        public static AppSettingEntity Read()
        {
            //フォルダが無い場合は作成。ファイルは作成しない。
            if (!Directory.Exists(AppScope.APPLICATION_DATA_PATH))
            {
                Directory.CreateDirectory(AppScope.APPLICATION_DATA_PATH);
                return null;
            }

            //ファイルがなければnullを返却
            string l_filePath = Path.Combine(AppScope.APPLICATION_DATA_PATH, FILE_NAME);
            if (!File.Exists(l_filePath))
            {
                return null;
            }

            AppSettingEntity l_setting = null;

            //設定ファイルを読み込み
            using (FileStream fs = new FileStream(l_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
            {
                try
                {
                    // The empty catch swallows any parse failure and leaves l_setting null, so a
                    // corrupt file reads the same as a missing one.
                    l_setting = Parse(sr.ReadToEnd());
                }
                catch
                {
                }
                finally
                {
                    sr.Close();
                }
            }

            return l_setting;
        }

        public static AppSettingEntity Parse(string iJson)
        {
            // The text becomes UTF-16 bytes, an encoding the JSON serializer detects by itself, so
            // the reader needs no encoding argument.
            byte[] l_buf = Encoding.Unicode.GetBytes(iJson);
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(l_buf, 0, l_buf.Length);
                ms.Seek(0, SeekOrigin.Begin);

                return (AppSettingEntity)new DataContractJsonSerializer(typeof(AppSettingEntity)).ReadObject(ms);
            }
        }

        public void Write()
        {
            //ファイルパス
            string l_filePath = Path.Combine(AppScope.APPLICATION_DATA_PATH, FILE_NAME);
            bool l_isExist = File.Exists(l_filePath);

            // This overwrites any existing content. The folder is not created here, so Write
            // depends on Read having made it first.
            using (StreamWriter sw = new StreamWriter(l_filePath, false))
            {
                sw.Write(ToJson());
                sw.Close();
            }

            //とりあえずここで全員に書き込み権限を与える
            if (!l_isExist)
            {
                // The rule is added only when this call created the file, so repeated saves do not
                // stack the same entry on its access list.
                FileSystemAccessRule rule = new FileSystemAccessRule(new NTAccount("everyone"), FileSystemRights.Modify, AccessControlType.Allow);
                FileSecurity formAcl = File.GetAccessControl(l_filePath);
                formAcl.AddAccessRule(rule);
                File.SetAccessControl(l_filePath, formAcl);
            }
        }

        [DataMember]
        public string ConnectionFileName = string.Empty;

        [DataMember]
        public int DefaultPort = DEFAULT_PORT;

        [DataMember]
        public bool IsEncrypt = true;

        [DataMember]
        public List<string> TutorialIdList = new List<string>();

        public bool HasTutorialId(string iId)
        {
            return TutorialIdList.Contains(iId);
        }

        public void AddTutorialId(string iId)
        {
            if (!TutorialIdList.Contains(iId))
            {
                TutorialIdList.Add(iId);
            }
        }

        public string ToJson()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(AppSettingEntity)).WriteObject(ms, this);
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
