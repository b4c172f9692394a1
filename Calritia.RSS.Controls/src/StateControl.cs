/*
 * Declares an internal delegate taking a sender and EventArgs, in the standard event-handler
 * shape.
 */
using System;

namespace Calritia.RSS
{
	internal delegate void StatusChangedHandler(object sender, EventArgs e);

}
