/*
 * Defines display states and the interface for display children: a state-change event, an audio
 * switch, visibility, and drawing at given coordinates.
 */
using System;
using System.Drawing;

namespace Britetec
{
	public enum DisplayState
	{
		Idle = 0,
		ConnectError = 1,
		Display = 2,
	}

	interface IDisplay
	{
		DisplayState State { get; }

		event EventHandler StateChanged;

		bool DecodeAudio 
		{
			set;
		}

		void ResetState();
		void Redraw(Graphics graphics, int x, int y);
		void SetVisible(bool visible);
		bool GetVisible();
	}
}
