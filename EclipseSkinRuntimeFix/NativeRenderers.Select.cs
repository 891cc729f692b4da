using System;
using System.Collections.Generic;
using System.Linq;

namespace EclipseSkinRuntimeFix {
	internal static partial class NativeRenderers {
		/// <summary>
		/// Keeps the renderers that the skin's params reference, that the model's base renderer infos
		/// reference, or that stand at a known native path, in that order of rank, then by path, then by
		/// name. Anything else under the model (effects, other mods' renderers) is left out.
		/// </summary>
		static T[] Select<T>(T[] all, Func<T, string> name, Func<T, bool> inSkin, Func<T, bool> inModel, Func<T, string> path, Func<T, bool> known) {
			int Rank(T x) => inSkin(x) ? 0 : inModel(x) ? 1 : known(x) ? 2 : 3;
			return all.Where(x => Rank(x) < 3).OrderBy(Rank).ThenBy(path, StringComparer.Ordinal).ThenBy(name, StringComparer.Ordinal).ToArray();
		}
	}
}
