/*
 * Chooses whether a sync runs at once or on a schedule; zero means at once.
 */
namespace XForms {
	public enum CloudSynScheduleType {
		Immediately = 0,
		Schedule = 1
	}
}
