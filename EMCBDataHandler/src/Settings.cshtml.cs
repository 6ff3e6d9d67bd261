/*
 * Razor page model for editing stored settings: a posted form is applied field by field, updating
 * only names that already have a value in the configuration store, and then the page reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace EMCBDataHandler
{
    public class SettingsModel : PageModel
    {
        public ConfigurationStore ConfigurationStore { get; }

        public SettingsModel(ConfigurationStore configurationStore)
        {
            ConfigurationStore = configurationStore;
        }

        public async Task<IActionResult> OnPostUpdateSettings()
        {
            // Select is lazy, so the updates start only when WhenAll enumerates the sequence, and
            // then they run concurrently.
            IEnumerable<Task> tasks = Request.Form.Select(kvp => UpdateSettingAsync(kvp.Key, kvp.Value));

            await Task.WhenAll(tasks);
            
            return RedirectToPage();
        }

        private async Task UpdateSettingAsync(string name, string value)
        {
            string currentValue = await ConfigurationStore.GetAsync(name);
            
            if (currentValue is not null)
                await ConfigurationStore.SetAsync(name, value);
        }
    }
}
