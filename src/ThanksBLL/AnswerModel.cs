/*
 * Holds one rule: its keywords, the answer text and a guid string that identifies the rule across
 * list refreshes, edits and deletes. generateKeys splits keyword text into the list and
 * getKeysString joins it back, and the class converts to and from JSON.
 */
using System;
using System.Collections.Generic;

namespace ThanksBLL
{
    public class AnswerModel
    {
        public List<string> keys;
        public string answer;
        public String guid;

        public AnswerModel(string keyString, string answerString)
        {
            this.keys = AnswerModel.generateKeys(keyString);
            this.answer = answerString;
            // Both constructors assign a new guid; Newtonsoft.Json uses the parameterless one and
            // then sets fields, so a guid present in the JSON replaces it.
            guid = System.Guid.NewGuid().ToString();
        }

        public AnswerModel()
        {
            this.keys = new List<string>();
            this.answer = "";
            guid = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 返回这个对象里的所有关键词字符串列表
        /// </summary>
        /// <returns></returns>
        public string getKeysString()
        {
            // Joins the non-empty keywords with ASCII commas and no spaces: ['a','','b'] gives
            // 'a,b', and an empty list gives ''.
            string s = "";
            foreach (string item in this.keys)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    if (string.IsNullOrEmpty(s))
                    {
                        s += item;
                    }
                    else
                    {
                        s += ("," + item);
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// 把一个字符串分割成这个类的列表
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static List<string> generateKeys(string s)
        {
            List<string> keys = new List<string>();
            // Full-width commas count as separators too, and each piece is trimmed with empty ones
            // dropped, so 'a， b,,' yields ['a','b'].
            s = s.Replace("，", ",");
            string[] ss = s.Split(',');
            foreach (var item in ss)
            {
                if (!string.IsNullOrEmpty(item.Trim()))
                {
                    keys.Add(item.Trim());
                }
            }
            return keys;
        }

        /// <summary>
        /// 将此类序列化为json字符串
        /// </summary>
        /// <returns>json字符串</returns>
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// 从json字符串反序列化为此类
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static AnswerModel Generate(string json)
        {
            // Works like AnswerListModel.Generate: it gives null for empty or unparsable input.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
                System.IO.StringReader sr = new System.IO.StringReader(json);
                object o = serializer.Deserialize(new Newtonsoft.Json.JsonTextReader(sr), typeof(AnswerModel));
                AnswerModel t = o as AnswerModel;
                return t;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
