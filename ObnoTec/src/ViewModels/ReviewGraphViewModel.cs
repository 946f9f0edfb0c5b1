/*
 * Shows a finished session's recorded graph for review and printing as a stackable screen. The
 * second constructor builds a GraphViewModel from the session's stored graph and starts it at
 * offset zero. It copies each channel's value unit from whichever session type this is, then
 * applies the given settings or lets the graph rescale itself. Print and the screen title both
 * read that same session.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using ObnoTec.Views.Documents;
using System;
using System.Windows;

namespace ObnoTec.ViewModels
{
    public class ReviewGraphViewModel : StackableScreenViewModel
    {
        private Session session;
        public TimeSpan Time { get { return session.TotalTime; } }
        public GraphViewModel Graph { get; private set; }

        public ReviewGraphViewModel(Session session, GraphViewModel graph)
        {
            this.session = session;
            this.Graph = graph;
        }

        public ReviewGraphViewModel(Session session, GraphSettings settings = null) : this(session, new GraphViewModel(session.Graph, null) { OwnerInfo = "ReviewGraphViewModel" })
        {
            Graph.Offset = 0;
            Graph.HasMoreChannels = session.HasTwoChannels;

            // The first matching pattern wins, so order matters if one session type derives from
            // another; a session of none of these types keeps the new graph's default units.
            if (session is SimplexSession simplex)
            {
                Graph.Channel1.ValueUnit = simplex.Unit;
                Graph.Channel2.ValueUnit = simplex.Unit;
            }
            else if (session is OpenDisplaySession od)
            {
                Graph.Channel1.ValueUnit = od.Channel1.Unit;
                Graph.Channel2.ValueUnit = od.Channel2.Unit;
            }
            else if (session is TemplatesSession template)
            {
                // Both channels must be OpenDisplayChannel instances for these casts, or an
                // InvalidCastException is thrown.
                Graph.Channel1.ValueUnit = ((OpenDisplayChannel)template.Channel1).Unit;
                Graph.Channel2.ValueUnit = ((OpenDisplayChannel)template.Channel2).Unit;
            }
            else if (session is WorkRestSession twr)
            {
                Graph.Channel1.ValueUnit = twr.Channel1.Unit;
                Graph.Channel2.ValueUnit = twr.Channel2.Unit;
            }
            else if (session is DeviceSession device)
            {
                Graph.Channel1.ValueUnit = device.Channel1.Unit;
                Graph.Channel2.ValueUnit = device.Channel2.Unit;
            }
            else if (session is EtsSession ets)
            {
                Graph.Channel1.ValueUnit = ((OpenDisplayChannel)ets.Channel1).Unit;
                Graph.Channel2.ValueUnit = ((OpenDisplayChannel)ets.Channel2).Unit;
            }
            else if (session is RalveTroSession ralvetro)
            {
                Graph.Channel1.ValueUnit = ralvetro.Channel1.Unit;
                Graph.Channel2.ValueUnit = ralvetro.Channel2.Unit;
            }

            // Given settings are applied instead of InitialRescale, never both.
            if (settings != null)
                Graph.SetSettings(settings);
            else
                Graph.InitialRescale();
        }

        public void Print()
        {
            PrintHelper.PrintGraph(new GraphDocument(session, Graph), session.Protocol.ToString());
        }

        protected override string GetScreenName()
        {
            // The title joins the patient's full name, the session number and the translated word
            // for Graph, separated by spaces.
            return session.Patient.FullName + " " + session.Number + " " + Localization.Translate.String("Graph");
        }
    }
}
