/*
 * Static lookups of localized strings by numeric id. Each one forwards to StringManager with
 * typeof(StringResources) as the owning type.
 */
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.LicensingKeyKit
{
    abstract class StringResources : StringManager
    {
        public static string Get(Int32 id, string s)
        {
            return StringManager.Get(typeof(StringResources), id, s);
        }
        /// <summary>
        /// This overload also passes the given list of languages through.
        /// </summary>
        public static string Get(StringList langs, Int32 id, string s)
        {
            return StringManager.Get(langs, typeof(StringResources), id, s);
        }
        public static string GetSL(Int32 id, string s)
        {
            return StringManager.GetSL(typeof(StringResources), id, s);
        }
    }
}
