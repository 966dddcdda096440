/*
 * Lists the kinds of cloud account; Google, with value zero, is the only one.
 */
namespace XForms {
	public enum CloudAccountType {
		Google = 0
	}
}
