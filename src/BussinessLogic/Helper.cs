/*
 * Shared helpers for the admin logic: JSON deep copy, property-by-property merging, stripping
 * empty properties, issuing token strings, and rebuilding the cached list of which API codes each
 * subscriber may call. CreateToken writes the secret key and token string that TokenHandler builds
 * its cache keys from. SyncApiSubscriberCustom reads subscribers and their API and application
 * mappings, then writes the whole result under one fixed cache key.
 */
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public static class Helper
    {
        /// <summary>
        /// The single cache key under which SyncApiSubscriberCustom stores the full subscriber
        /// collection, replacing whatever was there.
        /// </summary>
        public const string RegisterCollectionKey = "SUBSCRIBER_REGISTER_COLLECTION";

        /// <summary>
        /// Copies an object by serializing it to JSON and reading it back, so only
        /// JSON-serializable state survives; a null source returns default(T).
        /// </summary>
        public static T CloneJson<T>(T source)
        {
            if (source == null)
                return default(T);

            // Replace makes the deserializer assign new collections rather than add to ones a
            // constructor has already filled, which would otherwise duplicate items.
            var deserializeSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source), deserializeSettings);
        }

        /// <summary>
        /// Returns a copy of target with every non-null readable and writable property of source
        /// written over it; the passed target object itself is not changed. If target is null,
        /// source is returned as is, not copied.
        /// </summary>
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
                // Only nulls are skipped, so value-type properties are always copied: an int of 0
                // in source overwrites a 5 in target.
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
                // Drops null values and strings that are empty or whitespace: a Name of "  " is
                // left out, while 0 and false are kept.
                if (!(value is string && string.IsNullOrWhiteSpace(value.ToString())))
                    if (value != null)
                        expando.Add(propertyInfo.Name, value);
            }

            return expando;
        }


        /// <summary>
        /// Gives the token a fresh 8-character secret from a 36-character alphabet, picked with the
        /// cryptographic random generator, and writes both secret and token onto the passed model,
        /// which is also returned.
        /// </summary>
        public static AmToken CreateToken(AmToken model)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var secretKey = new string(Enumerable.Repeat(chars, 8)
              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

            // The token is Base64 of the ASCII text "secret-expiry", where expiry is IssuedDate in
            // Unix seconds plus Duration: for secret AB12CD34 issued at 1000 seconds with a
            // Duration of 432000, the text is "AB12CD34-433000".
            var _base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}-{1}", secretKey, model.IssuedDate.ToUnixTimeSeconds() + model.Duration)));

            model.SecretKey = secretKey;
            model.Token = _base64;

            return model;
        }

        /// <summary>
        /// Writes what every subscriber may call (its APIs and the APIs of its applications) to the cache as one collection.
        /// </summary>
        public static async Task<List<RegisterApiCustom>> SyncApiSubscriberCustom(APIMngDbContext context, IDistributedCache distributedCache)
        {
            // Pairs each subscriber with the SEQCODE of every API mapped directly to it.
            var apiCodes = await context.AmSubscriberMapApi
                .Join(context.AmApi, map => map.ApiId, api => api.Id, (map, api) => new { map.SubscriberId, api.SEQCODE })
                .ToListAsync();
            // Adds the codes of every API belonging to an application mapped to the subscriber, so
            // the list can hold the same code twice.
            apiCodes.AddRange(await context.AmSubscriberMapApplication
                .Join(context.AmApi, map => map.ApplicationId, api => api.ApplicationId, (map, api) => new { map.SubscriberId, api.SEQCODE })
                .ToListAsync());

            // Every subscriber is loaded and matched against the code list in memory; Distinct
            // removes codes reached both directly and through an application, and a subscriber
            // with no mappings gets an empty list.
            var result = (await context.AmSubscriber.AsNoTracking().ToListAsync()).Select(subscriber => new RegisterApiCustom
            {
                appname = subscriber.Name,
                domains = subscriber.AllowedHost,
                allowAll = subscriber.AllowAll,
                seq_codes = apiCodes.Where(x => x.SubscriberId == subscriber.Id).Select(x => x.SEQCODE).Distinct().ToList()
            }).ToList();
            // Overwrites the whole collection in one entry.
            await distributedCache.SetStringAsync(RegisterCollectionKey, JsonConvert.SerializeObject(result));

            return result;
        }
    }
}
