/*
 * Parses newline-separated key:value text into a dictionary, splitting each line at its first
 * colon only.
 */
using System;
using System.Collections.Generic;

namespace Pandan.PandaTV.Utils
{
    public class DataUtils
    {
        /// <summary>
        /// 映射数据表格
        /// </summary>
        public static Dictionary<String,String> Map(String data)
        {
            Dictionary<String, String> infos = new Dictionary<string, string>();
            String[] contents = data.Split('\n');
            foreach (String content in contents)
            {
                // Example: "a:b:c" maps "a" to "b:c"; lines without a colon are skipped, and a
                // repeated key makes Add throw.
                String[] content_data = content.Split(new char[] { ':' }, 2);
                if (content_data.Length < 2) continue;
                infos.Add(content_data[0], content_data[1]);
            }
            return infos;
        }
    }

}
