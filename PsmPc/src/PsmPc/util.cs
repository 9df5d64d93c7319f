using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Silk.NET.OpenGL;
using Silk.NET.OpenAL;
using Silk.NET.OpenAL.Extensions.Enumeration;

namespace PsmPc;

// --- PSM core helpers ------------------------------------------------------

/// <summary>Reference-counted handle registry.</summary>
internal sealed class HandleTable<T> where T : class
{
	/// <summary>
	/// Handles start at 1 and only grow, so 0 is never issued and Get treats it as none.
	/// </summary>
	private readonly Dictionary<int, (T obj, int refs)> items = new();
	private int next = 1;

	public int Add(T obj)
	{
		// A new entry starts with one reference.
		lock (items) { int h = next++; items[h] = (obj, 1); return h; }
	}

	public T? Get(int handle)
	{
		lock (items) return handle != 0 && items.TryGetValue(handle, out var t) ? t.obj : null;
	}

	/// <summary>Bump the refcount.</summary>
	public void AddRef(int handle)
	{
		lock (items)
			if (items.TryGetValue(handle, out var t))
				items[handle] = (t.obj, t.refs + 1);
	}

	/// <summary>Drop one ref; returns the object only if it was the last ref.</summary>
	public T? Release(int handle)
	{
		lock (items) return ReleaseLocked(handle);
	}

	private T? ReleaseLocked(int handle)
	{
		// Unknown or already freed handles return null, the same as a release that is not the
		// last.
		if (!items.TryGetValue(handle, out var t)) return null;
		// The object comes back only on the last release, when the caller should dispose it.
		if (t.refs > 1) { items[handle] = (t.obj, t.refs - 1); return null; }
		items.Remove(handle);
		return t.obj;
	}
}

/// <summary>
/// GL work requested off the main thread is queued until Flush runs it;
/// requests made on the main thread run immediately.
/// </summary>
internal static class GLTrash
{
	private static readonly object gate = new();
	private static readonly List<Action> pending = new();
	/// <summary>
	/// The main thread is whichever thread first touches this class.
	/// </summary>
	private static readonly int mainThread = Environment.CurrentManagedThreadId;

	public static void Run(Action a)
	{
		if (Environment.CurrentManagedThreadId == mainThread) { a(); return; }
		lock (gate) pending.Add(a);
	}

	public static void Flush()
	{
		if (pending.Count == 0) return;
		Action[] run;
		// The lock is released before running, so queued actions may enqueue more for the next
		// Flush.
		lock (gate) { run = pending.ToArray(); pending.Clear(); }
		foreach (var a in run) a();
	}
}
