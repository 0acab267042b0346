using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace MIDETRA.RENLABEX.Global.Tracing.My
{

	// NOTE: This file is auto-generated; do not modify it directly.  To make changes,
	// or if you encounter build errors in this file, go to the Project Designer
	// (go to Project Properties or double-click the My Project node in
	// Solution Explorer), and make changes on the MyComputer tab.
	//
	[EditorBrowsable(EditorBrowsableState.Never)]
	[GeneratedCode("MyTemplate", "8.0.0.0")]
	internal class MyComputer : Microsoft.VisualBasic.Devices.Computer {
		[DebuggerHidden, EditorBrowsable(EditorBrowsableState.Never)]
		public MyComputer() : base() {
		}
	}
}
