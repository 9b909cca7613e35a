/*
 * Wraps the browser's localStorage through Blazor JS interop. Each method calls the matching
 * localStorage function by name through the injected IJSRuntime and awaits it.
 */
using System.Threading.Tasks;
using Microsoft.JSInterop;
namespace ObtaLio
{
    public class LocalStorageService
    {
        private readonly IJSRuntime _js;

        public LocalStorageService(IJSRuntime js)
        {
            _js = js;
        }

        public async Task<string> GetFromLocalStorage(string key)
        {
            // localStorage.getItem returns null for a missing key, which comes back here as a null
            // string.
            return await _js.InvokeAsync<string>("localStorage.getItem", key);
        }

        public async Task SetLocalStorage(string key, string value)
        {
            await _js.InvokeVoidAsync("localStorage.setItem", key, value);
        }

        public async Task RemoveFromLocalStorage(string key)
        {
            await _js.InvokeVoidAsync("localStorage.removeItem", key);
        }

        public async Task ClearFromLocalStorage()
        {
            await _js.InvokeVoidAsync("localStorage.clear");
        }
    }
}
