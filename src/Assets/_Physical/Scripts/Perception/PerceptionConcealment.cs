using System.Collections.Generic;
using UnityEngine;

namespace Perception
{
	/// <summary>
	/// Registry of subjects that want to be unnoticeable.
	///
	/// This deliberately knows nothing about how concealment works — not
	/// hiding, not camouflage, not a cloak. Something else decides that a
	/// subject is concealed; this only records it.
	/// </summary>
	public static class PerceptionConcealment
	{
		private static readonly HashSet<GameObject> Concealed = new HashSet<GameObject>();

		public static void Conceal(GameObject subject)
		{
			if (subject)
				Concealed.Add(subject);
		}

		public static void Reveal(GameObject subject)
		{
			if (subject)
				Concealed.Remove(subject);
		}

		public static bool IsConcealed(GameObject subject)
		{
			return subject && Concealed.Contains(subject);
		}

		public static void Prune()
		{
			Concealed.RemoveWhere(subject => !subject);
		}

		public static void Clear()
		{
			Concealed.Clear();
		}

		public static int Count => Concealed.Count;
	}
}
