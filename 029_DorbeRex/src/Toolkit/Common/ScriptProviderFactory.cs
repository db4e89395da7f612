/*
 * Chooses the identity data provider that matches the script designer mode.
 */
using DorbeRex.Toolkit.Common.Crawl;

namespace DorbeRex.Toolkit.Common {
    /// <summary>
    /// 根据不同的工作模式，设置不同的脚本数据提供者。
    /// </summary>
    public class ScriptProviderFactory {
        /// <summary>
        /// User mode gets the user provider; every other mode falls back to the group provider.
        /// </summary>
        public static IScriptDataProvider GetProvider(ScriptDesignerMode mode) {
            if (mode == ScriptDesignerMode.User) {
                return new UserDataProvider();
            }
            return new GroupDataProvider();
        }
    }
}
