/*
 * Deferred-module response type that adds no members to ContentResponse.
 */
using AppCore.Interfaces;

namespace AppCore.DeferredAppContentModule
{
    public class DeferredContentResponse : ContentResponse
    {
        public DeferredContentResponse() : base()
        {
        }
    }
}
