using System.Collections.Generic;
using TouchScript;
using TouchScript.InputSources;
using UnityEngine;

/// <summary>
/// TouchScript input source for PortPointer's taps: each tap begins a touch at its screen point, and
/// the touch ends on the next frame.
/// </summary>
public class PortTapInput : InputSource
{
	static readonly Queue<Vector2> taps = new Queue<Vector2>();
	TouchPoint down;

	public static void Tap(Vector2 point) { taps.Enqueue(point); }

	void Update()
	{
		if (down != null) { EndTouch(down); down = null; }
		if (taps.Count > 0) down = BeginTouch(taps.Dequeue());
	}
}
