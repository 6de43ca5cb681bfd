using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// -portdebug scripted pointer: the lines of portdebug-input.req, taken one a frame. "tap X Y" taps the
/// screen point (X, Y) through PortTapInput; "keys DX DY" holds fake keys that PortKeyMove adds to the
/// keyboard until the next keys line ("keys 0 0" lets go). A line of another shape is skipped.
/// </summary>
public static class PortPointer
{
	static readonly Queue<string> lines = new Queue<string>();

	/// <summary>The direction held by the last keys line.</summary>
	public static Vector2 FakeKeys { get; private set; }

	public static void Enqueue(string line) { lines.Enqueue(line); }

	/// <summary>Called once a frame: takes the next queued line.</summary>
	public static void Sample()
	{
		if (lines.Count == 0) return;
		string[] p = lines.Dequeue().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		float x, y;
		if (p.Length != 3 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
			|| !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return;
		if (p[0] == "tap") PortTapInput.Tap(new Vector2(x, y));
		else if (p[0] == "keys") FakeKeys = new Vector2(x, y);
	}
}
