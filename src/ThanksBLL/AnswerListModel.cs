/*
 * Wraps the list of answer rules so the whole set can be written to and read from JSON with
 * Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;

namespace ThanksBLL
{
    public class AnswerListModel
    {
        public List<AnswerModel> list;

        public AnswerListModel()
        {
            this.list = new List<AnswerModel>();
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
        public static AnswerListModel Generate(string json)
        {
            // Empty input and any deserialization exception both give null, so callers check for
            // null instead of catching.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
                System.IO.StringReader sr = new System.IO.StringReader(json);
                object o = serializer.Deserialize(new Newtonsoft.Json.JsonTextReader(sr), typeof(AnswerListModel));
                // The as-cast gives null when the result is not an AnswerListModel, for example
                // when the JSON text is null.
                AnswerListModel t = o as AnswerListModel;
                return t;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
