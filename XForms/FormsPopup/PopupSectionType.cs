/*
 * Names the parts of a popup, with zero meaning that no part is chosen.
 */
using System;

namespace FormsPopup
{
	[Flags]
	public enum PopupSectionType
	{
		NotSet = 0,
		Border = 1,
		Backdrop = 2,
		Header = 3,
		Body = 4,
		Footer = 5
	}
}
