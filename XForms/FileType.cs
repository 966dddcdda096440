/*
 * Filters listings to folders, to files, or to both when ALL (zero) is chosen.
 */
namespace XForms {
	public enum FileType {
		ALL = 0,
		Folder = 1,
		File = 2
	}
}
