/*
 * JSON helpers built on JavaScriptSerializer, where objects come back as Dictionary<string,object>
 * and arrays as object[]. Typed getters read a key as text and parse it, returning the fallback
 * when the key is missing or unparsable. Files are written through a temporary file so readers
 * never see a partial one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Bravato.Client {
public static class J {
 /// <summary>
 /// MaxJsonLength is raised to int.MaxValue so large documents are not refused.
 /// </summary>
 static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=int.MaxValue};}
 public static object Read(string text){return Json().DeserializeObject(text);}
 public static string Write(object value){return Json().Serialize(value);}
 public static Dictionary<string,object> Map(object value){var map=value as Dictionary<string,object>;if(map==null)throw new InvalidDataException("数据须为 JSON 对象");return map;}
 public static object Get(Dictionary<string,object> map,string key){object value;return map!=null&&map.TryGetValue(key,out value)?value:null;}
 public static string S(Dictionary<string,object> map,string key,string fallback){object value=Get(map,key);return value==null?fallback:Convert.ToString(value,CultureInfo.InvariantCulture);}
 /// <summary>
 /// Goes through the string form: true or "True" parse, but 1 or "yes" return the fallback.
 /// </summary>
 public static bool B(Dictionary<string,object> map,string key,bool fallback){bool value;return bool.TryParse(S(map,key,""),out value)?value:fallback;}
 public static double D(Dictionary<string,object> map,string key,double fallback){double value;return double.TryParse(S(map,key,""),NumberStyles.Float,CultureInfo.InvariantCulture,out value)?value:fallback;}
 /// <summary>
 /// Reads as a double and truncates: "3.9" gives 3. Values beyond ±int.MaxValue, or non-numbers,
 /// give the fallback.
 /// </summary>
 public static int I(Dictionary<string,object> map,string key,int fallback){double value=D(map,key,double.NaN);return double.IsNaN(value)||Math.Abs(value)>int.MaxValue?fallback:(int)value;}
 /// <summary>
 /// A deep copy by serializing and parsing again. Nested lists come back as object[].
 /// </summary>
 public static Dictionary<string,object> Clone(Dictionary<string,object> map){return Map(Read(Write(map)));}
 public static void Atomic(string path,string text,bool createFolder) {
  path=Path.GetFullPath(path);if(createFolder)Directory.CreateDirectory(Path.GetDirectoryName(path));
  // The text goes to path.tmp first, then replaces or is moved onto the target, so a reader sees
  // either the old content or the new.
  File.WriteAllText(path+".tmp",text,new UTF8Encoding(false));if(File.Exists(path))File.Replace(path+".tmp",path,null);else File.Move(path+".tmp",path);
 }
 /// <summary>
 /// Opens with ReadWrite and Delete sharing, so reads do not fail while another process holds or
 /// replaces the file.
 /// </summary>
 public static string ReadShared(string path){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete))using(var reader=new StreamReader(stream,Encoding.UTF8))return reader.ReadToEnd();}
 public static string Digest(string text){using(var md5=MD5.Create())return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
 public static string Quote(string s){return "\""+s+"\"";}
}
}
