/*
 * Delegate called when an action finishes, telling whether it was cancelled.
 */
using Melnoro.Core;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace QuaraDex
{
	internal delegate void ActionCompleteCallback(bool cancelled);
}
