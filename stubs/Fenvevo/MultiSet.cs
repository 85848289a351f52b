// Stand-in for the Fenvevo multi-set framework (the device maker's): copying settings between
// devices of the device stand-in (Devices.cs).
namespace Fenvevo.Device.Services.MultiSetService
{
	/// <summary>The settings service a copier works through.</summary>
	public interface IMultiSetService
	{
	}
}
