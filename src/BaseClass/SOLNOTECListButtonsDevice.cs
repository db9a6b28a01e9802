/*
 * A device shown to the host as a list of buttons; coverType names the kind of list.
 */
namespace SOLNOTEC.BaseClass {
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice {
		public string coverType { get; set; } = string.Empty;
	}
}
