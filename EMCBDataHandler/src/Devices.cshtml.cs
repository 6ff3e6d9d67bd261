/*
 * Razor page model for the devices page; it only holds the DeviceProvider supplied through its
 * constructor so the page's markup can read from it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace EMCBDataHandler
{
    public class DevicesModel : PageModel
    {
        public EMCBDataHandler.Admin.DeviceProvider DeviceProvider { get; }

        public DevicesModel(EMCBDataHandler.Admin.DeviceProvider deviceProvider)
        {
            DeviceProvider = deviceProvider;
        }
    }
}
