/*
 * Maps sequences into lists through a caller-supplied function, dropping items for which the
 * function returns null.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

#endregion

namespace Obrotro.LTSRAssistant.Utilities
{
    public static class TransformUtils
    {
        public static List<Version> TransformXmlElementsToVersion(IEnumerable<XElement> source, Func<XElement, Version> func)
        {
            // source.Count() enumerates the source once just to size the list, so a lazy query
            // runs twice.
            List<Version> target = new List<Version>(source.Count());
            foreach (var element in source)
            {
                var version = func(element);
                // Null results are skipped; three elements with one null result give a list of
                // two.
                if (version != null)
                    target.Add(version);
            }
            return target;
        }

        /// <summary>
        /// TDest must be a reference type so that a null result can be tested for and dropped;
        /// source is enumerated twice, as above.
        /// </summary>
        public static List<TDest> TransformCollection<TSource, TDest>(this IEnumerable<TSource> source, Func<TSource, TDest> func) where TDest : class
        {
            List<TDest> target = new List<TDest>(source.Count());
            foreach (var item in source)
            {
                var transformed = func(item);
                if (transformed != null)
                    target.Add(transformed);
            }
            return target;
        }
    }
}
