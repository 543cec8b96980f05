using ForceView.Controls;
using ForceView.Models;

namespace ForceView.Services
{
    /// <summary>
    /// Renders the load-cell placement diagram, as LoadCellInfoWindow shows it, offscreen to a
    /// 700×360 PNG.
    /// </summary>
    public sealed class PlacementDiagramImageRenderer
    {
        /// <summary>
        /// Returns null when there is no load-cell information.
        /// </summary>
        public byte[] RenderPng(LoadCellInfo info)
        {
            if (info == null)
            {
                return null;
            }

            var diagram = new PlacementDiagramControl { PlacementMask = info.PlacementMask };
            return SignatureImageRenderer.RenderElement(diagram, 700, 360);
        }
    }
}
