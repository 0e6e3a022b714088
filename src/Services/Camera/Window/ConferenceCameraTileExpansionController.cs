/*
 * Expands one camera tile to fill the whole grid and restores it when the same tile is toggled
 * again. Toggle saves the tile's margin, size and alignment, clears the grid to a single 1x1 cell
 * holding only that tile, and reports a status message. Toggling again restores those values and
 * asks the owner to re-render the normal grid. ClearExpansionState restores and forgets the tile
 * without re-rendering, leaving the grid contents to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceCameraTileExpansionController
    {
        private readonly UniformGrid cameraGrid;
        private readonly Action renderGrid;
        private readonly Action<string, bool> setStatus;
        private Border expandedTile;
        /// <summary>
        /// Layout values captured before expansion; they are meaningful only while expandedTile is
        /// set.
        /// </summary>
        private Thickness expandedOriginalMargin;
        private double expandedOriginalWidth;
        private double expandedOriginalHeight;
        private HorizontalAlignment expandedOriginalHorizontalAlignment;
        private VerticalAlignment expandedOriginalVerticalAlignment;

        public ConferenceCameraTileExpansionController(
            UniformGrid cameraGrid,
            Action renderGrid,
            Action<string, bool> setStatus)
        {
            if (cameraGrid == null)
                throw new ArgumentNullException("cameraGrid");

            this.cameraGrid = cameraGrid;
            this.renderGrid = renderGrid;
            this.setStatus = setStatus;
        }

        public bool IsExpanded
        {
            get { return expandedTile != null; }
        }

        public void ClearExpansionState()
        {
            RestoreExpandedTileLayout();
            expandedTile = null;
        }

        public void Toggle(Border tile, string participantName)
        {
            if (tile == null)
                return;

            if (ReferenceEquals(expandedTile, tile))
            {
                RestoreExpandedTileLayout();
                expandedTile = null;
                if (renderGrid != null)
                    renderGrid();
                ReportStatus("Camera grid restored.", false);
                return;
            }

            // Switching to a different tile restores the previous tile first, otherwise its saved
            // layout would be overwritten and lost.
            RestoreExpandedTileLayout();
            expandedTile = tile;
            expandedOriginalMargin = tile.Margin;
            expandedOriginalWidth = tile.Width;
            expandedOriginalHeight = tile.Height;
            expandedOriginalHorizontalAlignment = tile.HorizontalAlignment;
            expandedOriginalVerticalAlignment = tile.VerticalAlignment;
            // The other tiles are removed here and only return when renderGrid rebuilds the grid.
            cameraGrid.Children.Clear();
            cameraGrid.Columns = 1;
            cameraGrid.Rows = 1;
            tile.Margin = new Thickness(0);
            // NaN is WPF's automatic size, letting the tile stretch across the single cell.
            tile.Width = double.NaN;
            tile.Height = double.NaN;
            tile.HorizontalAlignment = HorizontalAlignment.Stretch;
            tile.VerticalAlignment = VerticalAlignment.Stretch;
            cameraGrid.Children.Add(tile);

            string name = string.IsNullOrWhiteSpace(participantName) ? "Participant" : participantName.Trim();
            ReportStatus(name + " expanded. Double-click again to restore the camera grid.", false);
        }

        private void RestoreExpandedTileLayout()
        {
            if (expandedTile == null)
                return;

            expandedTile.Margin = expandedOriginalMargin;
            expandedTile.Width = expandedOriginalWidth;
            expandedTile.Height = expandedOriginalHeight;
            expandedTile.HorizontalAlignment = expandedOriginalHorizontalAlignment;
            expandedTile.VerticalAlignment = expandedOriginalVerticalAlignment;
        }

        private void ReportStatus(string message, bool isError)
        {
            if (setStatus != null)
                setStatus(message, isError);
        }
    }
}
