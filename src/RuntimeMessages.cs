/*
 * Explain turns raw core error text into shorter user messages. Empty input, two known substrings
 * matched case-insensitively in Chinese or English, and two exact exit texts are rewritten; any
 * other text is returned unchanged.
 */
namespace Bravato.Client {
 public static class RuntimeMessages {
  public static string Explain(string text) {
   if(string.IsNullOrEmpty(text))return "挖矿核心已退出";
   if(text.IndexOf("集合已修改",System.StringComparison.OrdinalIgnoreCase)>=0||text.IndexOf("Collection was modified",System.StringComparison.OrdinalIgnoreCase)>=0)return "显卡状态读取发生冲突";
   if(text.IndexOf("另一个进程正在使用",System.StringComparison.OrdinalIgnoreCase)>=0||text.IndexOf("used by another process",System.StringComparison.OrdinalIgnoreCase)>=0)return "核心文件暂时被其他程序占用";
   if(text=="核心宿主已退出")return "挖矿辅助进程已退出";
   if(text=="核心进程已退出")return "挖矿核心已退出";
   return text;
  }
 }
}
