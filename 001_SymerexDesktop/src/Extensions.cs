/*
 * Adds query parameters to a Uri and picks the largest or smallest element of a sequence by a
 * selected key. AddParameter wraps a single name and value in a tuple and goes through
 * AddParameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Web;
using System.Windows.Threading;
using SpotiFire;

namespace Symerex.Desktop
{
    public static partial class Extensions
    {
        public static Uri AddParameter(this Uri uri, string paramName, object paramValue)
        {
            Contract.Requires<ArgumentNullException>(uri != null);
            Contract.Ensures(Contract.Result<Uri>() != null);

            return uri.AddParameters(Tuple.Create(paramName, paramValue));
        }

        public static Uri AddParameters(this Uri uri, params Tuple<string, object>[] parameters)
        {
            Contract.Requires<ArgumentNullException>(uri != null);
            Contract.Requires<ArgumentNullException>(parameters != null);
            // Null tuples are allowed and later skipped, but a non-null tuple needs a name that is
            // not blank.
            Contract.Requires<ArgumentException>(parameters.All(kvp => kvp == null || !string.IsNullOrWhiteSpace(kvp.Item1)));
            Contract.Ensures(Contract.Result<Uri>() != null);

            var builder = new UriBuilder(uri);
            var query = HttpUtility.ParseQueryString(builder.Query);
            foreach (var elem in parameters.Where(elem => elem != null))
            {
                query[elem.Item1] = (elem.Item2 ?? string.Empty).ToString();
            }

            builder.Query = query.ToString();

            return new Uri(builder.ToString());
        }

        public static T MaxBy<T, TComparand>(this IEnumerable<T> collection, Func<T, TComparand> selector)
            where TComparand : IComparable
        {
            Contract.Requires<ArgumentNullException>(collection != null);
            Contract.Requires<ArgumentNullException>(selector != null);
            // On ties the later element wins because <= 0 picks next, so keys 3, 5, 5 return the
            // second 5. An empty sequence makes Aggregate throw InvalidOperationException, and the
            // selector runs twice per step.
            return collection.Aggregate((prev, next) => selector(prev).CompareTo(selector(next)) <= 0 ? next : prev);
        }

        public static T MinBy<T, TComparand>(this IEnumerable<T> collection, Func<T, TComparand> selector)
            where TComparand : IComparable
        {
            Contract.Requires<ArgumentNullException>(collection != null);
            Contract.Requires<ArgumentNullException>(selector != null);
            // Mirror of MaxBy using >= 0, so the last of equal minima is returned.
            return collection.Aggregate((prev, next) => selector(prev).CompareTo(selector(next)) >= 0 ? next : prev);
        }
    }
}
