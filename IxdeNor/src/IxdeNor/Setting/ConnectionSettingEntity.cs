/*
 * Keeps each saved connection in its own JSON file under AppScope.CONNECTION_SETTING_PATH.
 * CreateFileName picks an unused timestamped name, Write saves the entity under its FileName,
 * Delete removes that file, and Read loads every matching file into a list ordered newest first.
 * Parse and ToJson convert with DataContractJsonSerializer, and a file that fails to parse is
 * skipped without notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace IxdeNor.Setting
{
    [DataContract]
    public class ConnectionSettingEntity
    {
        const string PREFIX = "Connection.";
        const string EXTENSION = ".json";

        [DataMember]
        public string Name;

        [DataMember]
        public string Address;

        [DataMember]
        public int Port;

        [DataMember]
        public string FileName;

        [DataMember]
        public DateTime LastUsed;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// This is an ascending comparison for List.Sort: an entry used earlier sorts first, and
        /// equal times compare as equal.
        /// </summary>
        public static int CompareByLastUsed(ConnectionSettingEntity a, ConnectionSettingEntity b)
        {
            if (a.LastUsed > b.LastUsed)
            {
                return 1;
            }

            if (a.LastUsed < b.LastUsed)
            {
                return -1;
            }

            return 0;
        }

        public static List<ConnectionSettingEntity> Read()
        {
            List<ConnectionSettingEntity> l_ret = new List<ConnectionSettingEntity>();

            //フォルダが無い場合は作成。ファイルは作成しない。
            if (!Directory.Exists(AppScope.CONNECTION_SETTING_PATH))
            {
                Directory.CreateDirectory(AppScope.CONNECTION_SETTING_PATH);
                return new List<ConnectionSettingEntity>();
            }

            //設定ファイルを読み込み
            foreach (var l_file in Directory.GetFiles(AppScope.CONNECTION_SETTING_PATH))
            {
                //プレフィックス無しはファイル対象外
                string l_fileName = Path.GetFileName(l_file);
                // Only names of the form Connection.*.json are loaded. Both checks are
                // case-sensitive, so connection.x.json and Connection.x.JSON are both ignored.
                if (!Path.GetFileName(l_fileName).StartsWith(PREFIX))
                {
                    continue;
                }

                //拡張子無しはファイル対象外
                if (Path.GetExtension(l_fileName) != EXTENSION)
                {
                    continue;
                }

                //ファイルを開く
                using (StreamReader sr = new StreamReader(l_file, Encoding.UTF8))
                {
                    try
                    {
                        //文字列をパース
                        l_ret.Add(Parse(sr.ReadToEnd()));
                    }
                    catch
                    {
                    }
                    finally
                    {
                        //ファイルを閉じる
                        sr.Close();
                    }
                }
            }

            // Sorting ascending and then reversing puts the newest LastUsed first. List.Sort is
            // not stable, so entries with equal times have no fixed order.
            l_ret.Sort(CompareByLastUsed);
            l_ret.Reverse();

            return l_ret;
        }

        public void Write()
        {
            //ファイル名が無い場合は書き込まない。
            if (string.IsNullOrEmpty(FileName))
            {
                return;
            }

            //ファイルパス
            string l_filePath = Path.Combine(AppScope.CONNECTION_SETTING_PATH, FileName);
            bool l_isExist = File.Exists(l_filePath);

            using (StreamWriter sw = new StreamWriter(l_filePath, false))
            {
                sw.Write(ToJson());
                sw.Close();
            }

            //とりあえずここで全員に書き込み権限を与える
            if (!l_isExist)
            {
                // The rule is added only for a file this call created, so later saves leave its
                // access list unchanged.
                FileSystemAccessRule rule = new FileSystemAccessRule(new NTAccount("everyone"), FileSystemRights.Modify, AccessControlType.Allow);
                FileSecurity formAcl = File.GetAccessControl(l_filePath);
                formAcl.AddAccessRule(rule);
                File.SetAccessControl(l_filePath, formAcl);
            }
        }

        public void Delete()
        {
            //ファイル名が無い場合は処理しない。
            if (string.IsNullOrEmpty(FileName))
            {
                return;
            }

            //ファイルパス
            string l_filePath = Path.Combine(AppScope.CONNECTION_SETTING_PATH, FileName);

            // File.Delete raises no error when the file is already absent, so a second Delete of
            // the same entity does nothing.
            File.Delete(l_filePath);
        }

        public static ConnectionSettingEntity Parse(string iJson)
        {
            byte[] l_buf = Encoding.Unicode.GetBytes(iJson);
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(l_buf, 0, l_buf.Length);
                ms.Seek(0, SeekOrigin.Begin);

                return (ConnectionSettingEntity)new DataContractJsonSerializer(typeof(ConnectionSettingEntity)).ReadObject(ms);
            }
        }

        public static String CreateFileName()
        {
            string l_fileName = null;
            DateTime l_now = DateTime.Now;
            //重複しない為にファイル名のタイムスタンプを変えて変えて繰り返す
            while (true)
            {
                // The name is Connection. followed by a 14-digit local timestamp (year, month,
                // day, hour, minute, second) and then .json, so two names made in the same second
                // collide.
                l_fileName = PREFIX + string.Format("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}", l_now.Year, l_now.Month, l_now.Day, l_now.Hour, l_now.Minute, l_now.Second) + EXTENSION;
                if (!File.Exists(Path.Combine(AppScope.CONNECTION_SETTING_PATH, l_fileName)))
                {
                    break;
                }
                // The stamp has one-second resolution, so waiting half a second and taking the
                // time again soon reaches an unused name. The name is only checked, not reserved,
                // until Write creates the file.
                Thread.Sleep(500);
                l_now = DateTime.Now;
            }

            return l_fileName;
        }

        public string ToJson()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ConnectionSettingEntity)).WriteObject(ms, this);
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
