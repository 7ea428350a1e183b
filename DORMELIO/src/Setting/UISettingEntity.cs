/*
 * Keeps the window position and the splash position as JSON in UISetting.json. The file goes in a
 * shared folder when running as the SYSTEM_USER account and in the per-user folder otherwise. Read
 * never throws: a missing directory, an unreadable file or bad JSON each yield a default instance,
 * and a missing file is first written with defaults. Write stores the ToJson output as UTF-16LE,
 * which is the encoding Read expects.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using DORMELIO.Utility;

namespace DORMELIO.Setting
{
    /// <summary>
    /// Field initializers run only for instances made with new. DataContractJsonSerializer does not
    /// run them, so a member absent from the file reads as 0 rather than double.MinValue.
    /// </summary>
    [DataContract()]
    public class UISettingEntity
    {
        private const string FILE_NAME = "UISetting.json";

        /// <summary>
        /// アプリウィンドウのTOP座標
        /// </summary>
        [DataMember()]
        public double LocationTop = double.MinValue;

        /// <summary>
        /// アプリウィンドウのLEFT座標
        /// </summary>
        [DataMember()]
        public double LocationLeft = double.MinValue;

        /// <summary>
        /// スプラッシュ位置
        /// </summary>
        [DataMember()]
        public POSITION Position;
        /// <summary>
        /// Position defaults to NONE, its first member.
        /// </summary>
        public enum POSITION
        {
            NONE,
            UPPER,
            UNDUR,
        }

        /// <summary>
        /// 設定ファイル書き込み先（SYSTEMユーザ時にAllUserに書く。書いてしまったらごめんなさい）
        /// </summary>
        private static string _TargetPath
        {
            get
            {
                if (System.Environment.UserName == AppScope.SYSTEM_USER)
                {
                    return AppScope.APPLICATION_DATA_PATH;
                }
                else
                {
                    return AppScope.USER_APPLICATION_DATA_PATH;
                }
            }
        }

        /// <summary>
        /// ファイルから読み込む
        /// </summary>
        public static UISettingEntity Read()
        {
            try
            {
                // 格納先ディレクトリが存在しない場合作成する
                if (!Directory.Exists(_TargetPath))
                {
                    // Only the directory is created here. The file is written on a later Read that
                    // finds it missing, or on an explicit Write.
                    Directory.CreateDirectory(_TargetPath);
                    // 新しくサクぇルするのでインスタンス化しなおし
                    return new UISettingEntity();
                }

                // ファイルパス
                string filePath = Path.Combine(_TargetPath, FILE_NAME);
                // ファイルの存在チェック
                if (!File.Exists(filePath))
                {
                    // なかったら作る
                    UISettingEntity rtn = new UISettingEntity();
                    rtn.Write();
                    return rtn;
                }

                // 読み込む
                UISettingEntity ret = null;
                // FileShare.ReadWrite lets the file be opened even while another handle has it
                // open for writing.
                using (FileStream fs = new FileStream(filePath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    /* 読み込み時はUTF-16（Unicode=UTF-16LE）であることを想定して動作しているため、
                    * Unicodeを指定する。*/
                    using (StreamReader sr = new StreamReader(fs, Encoding.Unicode))
                    {
                        string strLine = sr.ReadToEnd();
                        try
                        {
                            ret = Parse(strLine);
                        }
                        catch
                        {
                            // Bad JSON falls back to defaults without overwriting the file.
                            ret = new UISettingEntity();
                        }
                        sr.Close();
                    }
                }
                return ret;
            }
            catch (Exception)
            {
                // Any other failure, such as a denied directory creation or read, also yields
                // defaults.
                return new UISettingEntity();
            }
        }

        /// <summary>
        /// インスタンスを文字列から生成する（デシリアライズ）
        /// </summary>
        /// <param name="iJson"></param>
        /// <returns>デシリアライズしたインスタンス</returns>
        public static UISettingEntity Parse(string iJson)
        {
            // The text is turned back into UTF-16LE bytes. The JSON reader detects both UTF-8 and
            // UTF-16 input, so it accepts these bytes.
            byte[] bytes = Encoding.Unicode.GetBytes(iJson);
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(bytes, 0, bytes.Length);
                ms.Seek(0, SeekOrigin.Begin);
                return (UISettingEntity)(new DataContractJsonSerializer(typeof(UISettingEntity))).ReadObject(ms);
            }
        }

        /// <summary>
        /// 設定ファイルへ書き込む
        /// </summary>
        public void Write()
        {
            // Overwrites the whole file. Exceptions propagate to the caller, except when this is
            // called from Read.
            using (StreamWriter sw = new StreamWriter(Path.Combine(_TargetPath, FILE_NAME), false, Encoding.Unicode))
            {
                sw.Write(ToJson());
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// Jsonに変換する
        /// </summary>
        public string ToJson()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                (new DataContractJsonSerializer(typeof(UISettingEntity))).WriteObject(ms, this);
                // The serializer writes UTF-8 bytes, which are decoded to a string here before
                // Write re-encodes them.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

    }
}
