// Stand-in of the host payroll system's API: namespaces that src/ imports but (nearly) never calls.
// A namespace exists only while it holds a type, so each holds one. It is not the host.
using System;
using System.Collections.Generic;

namespace Soneta.Kasa.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEachElement<T>(this IEnumerable<T> elementy, Action<T> akcja)
        {
            foreach (var e in elementy)
                akcja(e);
        }
    }
}

namespace Soneta.Business.App { internal static class Namespace { } }
namespace Soneta.Business.UI { internal static class Namespace { } }
namespace Soneta.Core { internal static class Namespace { } }
namespace Soneta.Core.Extensions { internal static class Namespace { } }
namespace Soneta.Tools { internal static class Namespace { } }
namespace Soneta.Tools.Bool { internal static class Namespace { } }
namespace Soneta.Kasa { internal static class Namespace { } }
