/*
 * List of strings whose equality is delegated to ContentEquals and only matches another
 * ComparableList.
 */
using System.Collections;
using System.Collections.Generic;

using Shared.Extensions;

namespace Shared.Base.Types;

public class ComparableList : List<string>
{
	public ComparableList()
	{
	}

	public ComparableList(IEnumerable<string> list) : base(list)
	{
	}

	public override bool Equals(object? obj)
	{
		if (obj == null)
			return false;

		return obj is ComparableList list && Equals(list);
	}

	protected bool Equals(ComparableList other)
	{
		return other.ContentEquals(this);
	}

	public override int GetHashCode()
	{
		int hash = 0;
		// Duplicates are removed first because XOR cancels pairs: ["a","a"] would otherwise hash
		// to 0. ["a","a","b"] and ["b","a"] get equal hashes, and null contributes 0.
		foreach (var item in new HashSet<string>(this))
			hash ^= item?.GetHashCode() ?? 0;
		return hash;
	}
}
