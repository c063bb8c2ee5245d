/*
 * Records a plugin assembly path and tab class name, and builds the tab on demand.
 */
using System;

namespace NorsaTecIPlugin
{
    /// <summary>
    /// 読み込んだプラグインの情報
    /// </summary>
    public class PluginInfo
    {
        /// <summary>
        /// アセンブリのパス
        /// </summary>
        public string Location;

        /// <summary>
        /// タブのクラス名
        /// </summary>
        public string ClassName;

        public PluginInfo(string location, string className)
        {
            Location = location;
            ClassName = className;
        }

        /// <summary>
        /// タブのインスタンスを作る
        /// </summary>
        public IWNTwitTab CreateInstance()
        {
            // A class name not found in the assembly gives null; a class that is not an IWNTwitTab
            // throws InvalidCastException.
            return (IWNTwitTab)System.Reflection.Assembly.LoadFrom(Location).CreateInstance(ClassName);
        }
    }
}
