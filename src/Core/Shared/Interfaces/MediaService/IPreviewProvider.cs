using System;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService.Models;

namespace Core.Shared.Interfaces.MediaService
{
    /// <summary>
    /// Makes the short preview of a file that the browse tree shows beside it; cancel returns
    /// true once the asker no longer wants the result.
    /// </summary>
    public interface IPreviewProvider
    {
        bool SupportsPreview { get; }
        Task<Result<PreviewModel>> GetPreviewForAsync(string fileName, Func<bool> cancel);
        void CancelPreview(string fileName);
    }
}
