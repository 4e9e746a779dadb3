/*
 * Dictionary whose equality is delegated to ContentEquals and only matches another
 * ComparableDictionary.
 */
using System.Collections.Generic;

using Shared.Extensions;

namespace Shared.Base.Types;

public class ComparableDictionary : Dictionary<string, object> {
	public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary) {
	}

	public override bool Equals(object? obj) {
		if (obj == null)
			return false;

		return obj is ComparableDictionary list && Equals(list);
	}

	protected bool Equals(ComparableDictionary other) {
		return other.ContentEquals(this);
	}

	public override int GetHashCode() {
		// Only the Count and the keys feed the hash. Values are ignored, and XOR makes the result
		// independent of key order.
		int hash = Count;
		foreach (string key in Keys)
			hash ^= key.GetHashCode();
		return hash;
	}
}
