/*
 * Preview provider that never shows previews. It reports no support, answers every request with an
 * OK result holding the empty preview model, and ignores cancellation.
 */
using System.Threading.Tasks;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;

namespace Core.Shared.Utilities.MediaService
{
    public sealed class DummyPreviewProvider : IPreviewProvider
    {
        public bool SupportsPreview => false;

        Task<Result<PreviewModel>> IPreviewProvider.GetPreviewForAsync(string fileName, System.Func<bool> cancel)
        {
            return Task.FromResult(Result.OK(Empty<PreviewModel>.Instance));
        }

        void IPreviewProvider.CancelPreview(string fileName)
        {
        }
    }
}
