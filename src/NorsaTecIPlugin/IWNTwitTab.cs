/*
 * Base tab page for plugins. A plugin never contacts Twitter itself: OnGetTwitter and
 * OnPostTwitter raise GetTwitter or PostTwitter, the host that subscribed performs the request,
 * and the response text comes back as the return value.
 */
using System;
using System.Windows.Forms;

namespace NorsaTecIPlugin
{
    /// <summary>
    /// プラグインタブの基底クラス
    /// 本体のタブに追加され、本体経由でTwitterへアクセスする
    /// </summary>
    public abstract class IWNTwitTab : TabPage
    {
        /// <summary>
        /// タブの種別
        /// </summary>
        [Flags]
        public enum subType
        {
            None = 0,
            /// <summary>
            /// 閉じる・アンロードで閉じないタブ
            /// </summary>
            NoClose = 1
        }

        public delegate string GetTwitterDelegate(IWNTwitTab tab, string url);
        public delegate string PostTwitterDelegate(IWNTwitTab tab, string url, string param);

        /// <summary>
        /// 本体にGETを依頼する（戻り値はレスポンス）
        /// </summary>
        public event GetTwitterDelegate GetTwitter;

        /// <summary>
        /// 本体にPOSTを依頼する（戻り値はレスポンス）
        /// </summary>
        public event PostTwitterDelegate PostTwitter;

        public subType stype = subType.None;

        protected string OnGetTwitter(string url)
        {
            // With no host subscribed this gives an empty string instead of throwing, so a plugin
            // cannot tell an empty response from no host.
            return GetTwitter == null ? string.Empty : GetTwitter(this, url);
        }

        protected string OnPostTwitter(string url, string param)
        {
            return PostTwitter == null ? string.Empty : PostTwitter(this, url, param);
        }
    }
}
