/*
 * Opens tutorial HTML pages by ID and records each shown ID in the app settings, so a tutorial is
 * shown only once unless forced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using IxdeNor.Setting;

namespace DORMELIO.Utility
{
    public class TutorialUtility
    {
        private const string PATH = @"Doc\Tutorial\tutorial";
        public const string FIRST_TIME = "10";

        /// <summary>
        /// 対象チュートリアルファイルの存在チェック
        /// </summary>
        /// <param name="iId">チュートリアルID</param>
        /// <returns>true : 未読化</returns>
        public static bool NeedShow(string iId)
        {
            AppSettingEntity setting = AppSettingEntity.Read();
            if (setting == null)
            {
                return true;
            }
            // Settings are re-read on every call, and a null result counts as unseen.
            return !setting.TutorialIdList.Contains(iId);
        }

        /// <summary>
        /// Discards the result of the two-argument overload.
        /// </summary>
        public static void Show(string iId)
        {
            Show(iId, false);
        }

        /// <summary>
        /// 対象チュートリアルファイルを開く
        /// </summary>
        /// <param name="iId">チュートリアルID</param>
        public static bool Show(string iId, bool iForceShow)
        {
            // ユーザ環境取得に失敗している場合は解析に利用するので何も出さない
            if (System.Environment.UserName == AppScope.SYSTEM_USER)
            {
                return false;
            }
            // Runs under the SYSTEM_USER account never show anything, even when forced.
            if (!iForceShow && !NeedShow(iId))
            {
                return false;
            }

            StringBuilder cmd = new StringBuilder("\"");
            // For ID "10" this opens Doc\Tutorial\tutorial10.html under the application path,
            // quoted so that spaces in the path survive.
            cmd.Append(Path.Combine(AppScope.CurrentPath(), PATH + iId + ".html"));
            cmd.Append("\"");
            Process.Start(cmd.ToString());

            // Checked again so that a forced re-show does not add the ID to the list twice.
            if (NeedShow(iId))
            {
                AppSettingEntity setting = AppSettingEntity.Read();
                if (setting == null)
                {
                    setting  = new AppSettingEntity();
                }
                // 表示済んだらリストに追加して書き込んでおく
                setting.TutorialIdList.Add(iId);
                setting.Write();
            }

            return true;
        }
    }
}
