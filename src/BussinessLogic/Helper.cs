using Newtonsoft.Json;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public static class Helper
    {
        public static T CloneJson<T>(T source)
        {
            if (source == null)
                return default(T);

            var deserializeSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source), deserializeSettings);
        }

        public static T MergeObject<T>(T target, T source)
        {
            var target_toSave = CloneJson(target);
            if (target_toSave == null && source == null)
                return target_toSave;

            if (target_toSave == null)
                return source;

            if (source == null)
                return target_toSave;

            foreach (PropertyInfo prop in typeof(T).GetProperties().Where(prop => prop.CanRead && prop.CanWrite))
            {
                var value = prop.GetValue(source, null);
                if (value != null)
                    prop.SetValue(target_toSave, value, null);
            }

            return target_toSave;
        }

        public static object RemoveNullProp<T>(this T fixMe)
        {
            var type = fixMe.GetType();
            IDictionary<string, object> expando = new ExpandoObject();

            foreach (var propertyInfo in type.GetProperties())
            {
                var value = propertyInfo.GetValue(fixMe);
                if (!(value is string && string.IsNullOrWhiteSpace(value.ToString())))
                    if (value != null)
                        expando.Add(propertyInfo.Name, value);
            }

            return expando;
        }


        public static AmToken CreateToken(AmToken model)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var secretKey = new string(Enumerable.Repeat(chars, 8)
              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

            var _base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}-{1}", secretKey, model.IssuedDate.ToUnixTimeSeconds() + model.Duration)));

            model.SecretKey = secretKey;
            model.Token = _base64;

            return model;
        }
    }
}
