/*
 * Edits one graph marker or artifact: it shows per-channel statistics for the marked span, lets
 * the user change the comment, and deletes or commits the marker back into the owning graph.
 * Comment edits stay local until Close, which writes them to the marker and repository and re-adds
 * the marker so the graph's lists reflect the new text. Delete and Close both clear the graph's
 * current marker.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObnoTec.ViewModels
{
    public class GraphMarkerViewModel : ViewModel
    {
        private GraphViewModel graph;
        private IGraphMarkerRepository repo = Repository.Get<IGraphMarkerRepository>();

        private string _comments;

        public GraphMarker Marker { get; private set; }
        public GraphMarkerChannelViewModel Channel1 { get; private set; }
        public GraphMarkerChannelViewModel Channel2 { get; private set; }
        public bool HasTwoChannels { get { return graph.HasMoreChannels; } }
        public TimeSpan StartTime { get { return Marker.StartTime; } }
        public TimeSpan EndTime { get { return Marker.EndTime; } }
        public TimeSpan TimeSpan { get { return EndTime - StartTime; } }
        /// <summary>
        /// 4 columns give 400 and 6 columns give 600.
        /// </summary>
        public int BoxWidth { get { return GridColumns * 100; } }
        public bool HasStats { get { return Marker.Type == GraphMarkerType.Marker; } }
        public string Background { get { return Marker.Type == GraphMarkerType.Marker ? "#ffe5b6" : "#e5e5e5"; } }
        public string Border { get { return Marker.Type == GraphMarkerType.Marker ? "Orange" : "Gray"; } }
        /// <summary>
        /// Up to 10 visible fields use 4 columns; more use 6.
        /// </summary>
        public int GridColumns { get { return App.Options.VisibleMarkerFieldCount <= 10 ? 4 : 6; } }
        public string Title { get { return Comments.OneShortLine(30); } }
        public string Comments
        {
            get { return _comments; }
            set
            {
                if (_comments != value)
                {
                    _comments = value;
                    NotifyChange(() => Comments);
                    NotifyChange(() => Title);
                }
            }
        }

        public GraphMarkerViewModel(GraphMarker marker, GraphViewModel graph)
        {
            this.graph = graph;
            Marker = marker;
            Comments = marker.Comments;
            // Statistics for both channels are computed up front, even when the graph has only one
            // channel.
            Channel1 = new GraphMarkerChannelViewModel(this, marker, graph.Channel1.Samples, graph.Channel1.ValueUnit);
            Channel2 = new GraphMarkerChannelViewModel(this, marker, graph.Channel2.Samples, graph.Channel2.ValueUnit);
        }

        public void Delete()
        {
            if (Show.Confirmation("ConfirmDeleteMarker"))
            {
                // A zero Id means the marker was never stored, so only the graph's in-memory list
                // is touched.
                if (Marker.Id != 0) { repo.Remove(Marker.Id); }
                graph.Markers.Remove(Marker);
                graph.Marker = null;

                // Markers and artifacts keep their comments in separate common lists; removing an
                // artifact also calls RefreshArtifacts.
                if (Marker.Type == GraphMarkerType.Marker)
                {
                    graph.CommonMarkers.Remove(Marker.Comments);
                }
                else
                {
                    graph.CommonArtifacts.Remove(Marker.Comments);
                    graph.RefreshArtifacts();
                }
            }
        }

        public void Close()
        {
            // Nothing is written when the comment is unchanged. Otherwise the old text leaves the
            // common list, and the marker is removed and re-added through AddMarker.
            if (Marker.Comments != Comments)
            {
                if (Marker.Type == GraphMarkerType.Marker)
                {
                    graph.CommonMarkers.Remove(Marker.Comments);
                }
                else
                {
                    graph.CommonArtifacts.Remove(Marker.Comments);
                }

                Marker.Comments = Comments;
                if (Marker.Id != 0) { repo.Update(Marker); }
                graph.Markers.Remove(Marker);
                graph.AddMarker(Marker);
            }

            graph.Marker = null;
        }
    }
}
