/*
 * Copies an object to another type by writing it to JSON and reading it back with Newtonsoft.Json,
 * so properties match by name and any the target lacks are dropped.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GALREVAN.Framework.Common
{
    public static class AutoMapperUtils
    {
        public static TDestination AutoMap<TSource, TDestination>(this TSource source)
        {
            if (source == null)
            {
                return default(TDestination);
            }

            return JsonConvert.DeserializeObject<TDestination>(JsonConvert.SerializeObject(source));
        }

        public static List<TDestination> AutoMap<TSource, TDestination>(this List<TSource> source)
        {
            // A null list gives null, and each null item maps to the target's default.
            return source?.ConvertAll(item => item.AutoMap<TSource, TDestination>());
        }
    }
}
