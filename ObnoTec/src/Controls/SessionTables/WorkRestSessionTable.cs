/*
 * Builds two parallel statistic tables for a work/rest session, one for the work phase and one for
 * the rest phase, and hands them to the shared SessionTable helpers to render side by side. The
 * constructor decides once which rows exist: when App.NewFeatures is true, the rows come from the
 * App.Options visibility switches; otherwise a fixed legacy layout is used. Each row pulls
 * per-channel values from a WorkRestSession through lambdas, so the row definitions hold no
 * session data and are only read when a table is rendered. The printing and on-screen methods both
 * render the work table first and then the rest table, which matches the header order returned by
 * GetHeaders.
 */
using ObnoTec.Models.Sessions;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables {
  /// <summary>Session Table for Work-Rest Sessions</summary>
  public class WorkRestSessionTable : ISessionTable {
    /// <summary>
    /// Table for the work phase. It is assigned in both branches of the constructor, so it is never
    /// null once construction has finished, and the rendering methods rely on that.
    /// </summary>
    SessionTable<WorkRestSession> workTable;
    /// <summary>
    /// Table for the rest phase, built in the same branch and in the same row order as the work
    /// table, so the two line up when placed next to each other.
    /// </summary>
    SessionTable<WorkRestSession> restTable;

    /// <summary>
    /// Unit lookup for each channel. Entry 0 reads Channel1.Unit and entry 1 reads Channel2.Unit,
    /// in the same order as the two cells of each µV row. As a field initializer it runs before the
    /// constructor body, so every row built there can share this one array.
    /// </summary>
    readonly Row<WorkRestSession>.UnitGetter[] parametricUnitGetters = new Row<WorkRestSession>.UnitGetter[] {
      s => s.Channel1.Unit,
      s => s.Channel2.Unit
    };

    /// <summary>Initializes a new instance of the WorkRestSessionTable class</summary>
    public WorkRestSessionTable() {
      // App.NewFeatures and every App.Options switch are read only here. Changing them later has
      // no effect on a table that already exists; a new WorkRestSessionTable must be created to
      // pick up the change.
      if (App.NewFeatures) {
        // The order of the Add calls below sets the row order on screen and in print. Each
        // optional block adds to workRows and restRows together, so both tables show the same
        // statistic at the same position. Only the onset/release and valid-count rows differ
        // between the two tables.
        var workRows = new System.Collections.Generic.List<Row<WorkRestSession>>();
        var restRows = new System.Collections.Generic.List<Row<WorkRestSession>>();
        // The Average row is optional in this layout. The work row reads WorkAverage and the rest
        // row reads RestAverage, and the two use different icons. Both pass the per-channel unit
        // getters, so a channel's own unit can stand in for the default "µV".
        if (App.Options.IsMarkerAverageVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "Average",
            "workIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkAverage, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkAverage, 1)
            },
            false,
            "Average",
            "AverageDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "Average",
            "restIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestAverage, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestAverage, 1)
            },
            false,
            "Average",
            "AverageDesc",
            null,
            parametricUnitGetters));
        }

        // The Mode row uses "0.##", the only format in this file that allows a second decimal. For
        // example, 3.456 shows as "3.46" here, where "0.#" would give "3.5".
        if (App.Options.IsMarkerModeVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "ModeStat",
            "modeStatIcon",
            "0.##",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkMode, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkMode, 1)
            },
            false,
            "ModeStat",
            "ModeStatDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "ModeStat",
            "modeStatIcon",
            "0.##",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestMode, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestMode, 1)
            },
            false,
            "ModeStat",
            "ModeStatDesc",
            null,
            parametricUnitGetters));
        }

        // Median, quartile, IQR, minimum, peak and range all follow the same pattern. Each has one
        // switch that controls both the work row and the rest row, a "0.#" format and a "µV"
        // default unit that the per-channel getters can replace.
        if (App.Options.IsMarkerMedianVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "Median",
            "medianIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkMedian, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkMedian, 1)
            },
            false,
            "Median",
            "MedianDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "Median",
            "medianIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestMedian, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestMedian, 1)
            },
            false,
            "Median",
            "MedianDesc",
            null,
            parametricUnitGetters));
        }

        // The quartile rows pass a short label such as "LowerQuartileAbbr" as the first argument
        // and the full "LowerQuartile" name plus "LowerQuartileDesc" in the later arguments.
        // Standard deviation and IQR are built the same way.
        if (App.Options.IsMarkerLowerQuartileVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "LowerQuartileAbbr",
            "lowerQuartileIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkLowerQuartile, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkLowerQuartile, 1)
            },
            false,
            "LowerQuartile",
            "LowerQuartileDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "LowerQuartileAbbr",
            "lowerQuartileIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestLowerQuartile, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestLowerQuartile, 1)
            },
            false,
            "LowerQuartile",
            "LowerQuartileDesc",
            null,
            parametricUnitGetters));
        }

        if (App.Options.IsMarkerUpperQuartileVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "UpperQuartileAbbr",
            "upperQuartileIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkUpperQuartile, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkUpperQuartile, 1)
            },
            false,
            "UpperQuartile",
            "UpperQuartileDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "UpperQuartileAbbr",
            "upperQuartileIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestUpperQuartile, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestUpperQuartile, 1)
            },
            false,
            "UpperQuartile",
            "UpperQuartileDesc",
            null,
            parametricUnitGetters));
        }

        // With "0.#", a whole number shows without a decimal point and other values keep at most
        // one decimal. For example, 12.0 shows as "12" and 12.34 shows as "12.3".
        if (App.Options.IsMarkerInterQuartileRangeVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "InterQuartileRangeAbbr",
            "iqrIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkInterQuartileRange, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkInterQuartileRange, 1)
            },
            false,
            "InterQuartileRange",
            "InterQuartileRangeDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "InterQuartileRangeAbbr",
            "iqrIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestInterQuartileRange, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestInterQuartileRange, 1)
            },
            false,
            "InterQuartileRange",
            "InterQuartileRangeDesc",
            null,
            parametricUnitGetters));
        }

        // In this layout the Minimum row is built for both phases from WorkMinimum and
        // RestMinimum. The legacy layout below shows only a rest-side minimum, taken from
        // Channel.Minimum.
        if (App.Options.IsMarkerMinimumVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "Minimum",
            "minimumIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkMinimum, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkMinimum, 1)
            },
            false,
            "Minimum",
            "MinimumDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "Minimum",
            "minimumIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestMinimum, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestMinimum, 1)
            },
            false,
            "Minimum",
            "MinimumDesc",
            null,
            parametricUnitGetters));
        }

        // The Peak rows read WorkPeak and RestPeak for each phase, while the legacy work table
        // reads a single Channel.Peak value.
        if (App.Options.IsMarkerPeakVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "Peak",
            "peakIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkPeak, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkPeak, 1)
            },
            false,
            "Peak",
            "PeakDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "Peak",
            "peakIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestPeak, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestPeak, 1)
            },
            false,
            "Peak",
            "PeakDesc",
            null,
            parametricUnitGetters));
        }

        if (App.Options.IsMarkerRangeVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "Range",
            "rangeIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkRange, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkRange, 1)
            },
            false,
            "Range",
            "RangeDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "Range",
            "rangeIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestRange, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestRange, 1)
            },
            false,
            "Range",
            "RangeDesc",
            null,
            parametricUnitGetters));
        }

        // The average deviation rows are always present, whatever the options say. They are built
        // with null icon, null name and null description arguments but still pass the per-channel
        // unit getters.
        workRows.Add(new Row<WorkRestSession>(
          "AverageDeviation",
          null,
          "0.#",
          "µV",
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.WorkAverageDeviation, 1),
          new Cell<WorkRestSession>(s => s.Channel2.WorkAverageDeviation, 1)
          },
          false,
          null,
          null,
          null,
          parametricUnitGetters));

        restRows.Add(new Row<WorkRestSession>(
          "AverageDeviation",
          null,
          "0.#",
          "µV",
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.RestAverageDeviation, 1),
          new Cell<WorkRestSession>(s => s.Channel2.RestAverageDeviation, 1)
          },
          false,
          null,
          null,
          null,
          parametricUnitGetters));

        // This is the percentage form of the same deviation. It uses the shorter Row constructor
        // with no unit getters, so its unit stays "%" on both channels. Its first argument is the
        // same "AverageDeviation" as the µV row directly above it.
        workRows.Add(new Row<WorkRestSession>(
          "AverageDeviation",
          null,
          "0.#",
          "%",
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.WorkAverageDeviationPercent, 1),
          new Cell<WorkRestSession>(s => s.Channel2.WorkAverageDeviationPercent, 1)
          }));

        restRows.Add(new Row<WorkRestSession>(
          "AverageDeviation",
          null,
          "0.#",
          "%",
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.RestAverageDeviationPercent, 1),
          new Cell<WorkRestSession>(s => s.Channel2.RestAverageDeviationPercent, 1)
          }));

        // The standard deviation rows come after the always-present deviation rows, so switching
        // them on never moves the rows above them.
        if (App.Options.IsMarkerStandardDeviationVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "StandardDeviationAbbr",
            "sdIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkStandardDeviation, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkStandardDeviation, 1)
            },
            false,
            "StandardDeviation",
            "StandardDeviationDesc",
            null,
            parametricUnitGetters));

          restRows.Add(new Row<WorkRestSession>(
            "StandardDeviationAbbr",
            "sdIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestStandardDeviation, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestStandardDeviation, 1)
            },
            false,
            "StandardDeviation",
            "StandardDeviationDesc",
            null,
            parametricUnitGetters));
        }

        // Only the work table has an onset row. Each cell also gets a condition that is true when
        // the channel has zero valid onsets, together with the text "> 2 sec". This matters
        // because an average over zero onsets has no samples behind it.
        workRows.Add(new Row<WorkRestSession>(
          "AverageOnset",
          "onsetIcon",
          "0.#",
          "sec",
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.AverageOnset, 1, s => s.Channel1.ValidOnsets == 0, "> 2 sec"),
          new Cell<WorkRestSession>(s => s.Channel2.AverageOnset, 1, s => s.Channel2.ValidOnsets == 0, "> 2 sec")
          }));

        // This mirrors the onset row for the rest phase. The condition checks ValidReleases == 0
        // for each channel and comes with the same "> 2 sec" text.
        restRows.Add(new Row<WorkRestSession>(
          "AverageRelease",
          "releaseIcon",
          "0.#",
          "sec",
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.AverageRelease, 1, s => s.Channel1.ValidReleases == 0, "> 2 sec"),
          new Cell<WorkRestSession>(s => s.Channel2.AverageRelease, 1, s => s.Channel2.ValidReleases == 0, "> 2 sec")
          }));

        // The count rows pass null for both format and unit, unlike every other row, and read the
        // raw ValidOnsets or ValidReleases values. These are the same counts that the onset and
        // release rows above test against zero.
        workRows.Add(new Row<WorkRestSession>(
          "ValidOnsets",
          "validOnsetsIcon",
          null,
          null,
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.ValidOnsets, 1),
          new Cell<WorkRestSession>(s => s.Channel2.ValidOnsets, 1)
          }));

        restRows.Add(new Row<WorkRestSession>(
          "ValidReleases",
          "validReleasesIcon",
          null,
          null,
          new[] {
          new Cell<WorkRestSession>(s => s.Channel1.ValidReleases, 1),
          new Cell<WorkRestSession>(s => s.Channel2.ValidReleases, 1)
          }));

        // MVC values are multiplied by 100 before display under a "%" unit. For example, a WorkMvc
        // of 0.425 shows as "42.5". These rows pass no unit getters, so "%" is kept for both
        // channels.
        if (App.Options.IsMarkerMvcVisible) {
          workRows.Add(new Row<WorkRestSession>(
            "MVC",
            "scoreIcon",
            "0.#",
            "%",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkMvc * 100, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkMvc * 100, 1)
            },
            false,
            "MVC",
            "MVCDesc"));

          restRows.Add(new Row<WorkRestSession>(
            "MVC",
            "scoreIcon",
            "0.#",
            "%",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestMvc * 100, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestMvc * 100, 1)
            },
            false,
            "MVC",
            "MVCDesc"));
        }

        // The duration rows hold a single cell, read from the session rather than from a channel.
        // That cell gets 2 where the channel cells get 1. The TimeSpan is converted with
        // TotalSeconds, so 90.25 seconds shows as "90.3" with "0.#".
        workRows.Add(new Row<WorkRestSession>(
          "WorkTime",
          "clockIcon",
          "0.#",
          "sec",
          new[] {
          new Cell<WorkRestSession>(s => s.WorkTime.TotalSeconds, 2)
          }));

        // The rest-phase duration is built the same way from RestTime. It is added last, matching
        // WorkTime at the end of the work rows.
        restRows.Add(new Row<WorkRestSession>(
          "RestTime",
          "clockIcon",
          "0.#",
          "sec",
          new[] {
          new Cell<WorkRestSession>(s => s.RestTime.TotalSeconds, 2)
          }));

        // The first column header names the phase. The "Ch2" column carries a HasTwoChannels
        // condition, while its cells are defined on every row regardless of how many channels the
        // session has. The lists are copied to arrays here, after all the conditional adds are
        // done.
        workTable = new SessionTable<WorkRestSession>(
          new[] {
          new Column<WorkRestSession>("Work"),
          new Column<WorkRestSession>("Ch1"),
          new Column<WorkRestSession>("Ch2", s => s.HasTwoChannels)
          },
          workRows.ToArray(),
          true);

        // The rest table gets the same three-column structure with the "Rest" header, so the two
        // tables can be combined next to each other.
        restTable = new SessionTable<WorkRestSession>(
          new[] {
          new Column<WorkRestSession>("Rest"),
          new Column<WorkRestSession>("Ch1"),
          new Column<WorkRestSession>("Ch2", s => s.HasTwoChannels)
          },
          restRows.ToArray(),
          true);
      } else {
        // The legacy layout ignores every App.Options switch. Its work table always shows average,
        // deviation in µV and %, peak from Channel.Peak, onset, valid onsets and work time, with
        // dedicated icons such as "workDevIcon" and "emptyIcon".
        workTable = new SessionTable<WorkRestSession>(
          new[] {
          new Column<WorkRestSession>("Work"),
          new Column<WorkRestSession>("Ch1"),
          new Column<WorkRestSession>("Ch2", s => s.HasTwoChannels)
          },
          new[] {
          new Row<WorkRestSession>(
            "Average",
            "workIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkAverage, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkAverage, 1)
            }),
          new Row<WorkRestSession>(
            "AverageDeviation",
            "workDevIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkAverageDeviation, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkAverageDeviation, 1)
            }),
          new Row<WorkRestSession>(
            "AverageDeviation",
            null,
            "0.#",
            "%",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.WorkAverageDeviationPercent, 1),
            new Cell<WorkRestSession>(s => s.Channel2.WorkAverageDeviationPercent, 1)
            }),
          new Row<WorkRestSession>(
            "Peak",
            "peakIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.Peak, 1),
            new Cell<WorkRestSession>(s => s.Channel2.Peak, 1)
            }),
          new Row<WorkRestSession>(
            "AverageOnset",
            "onsetIcon",
            "0.#",
            "sec",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.AverageOnset, 1, s => s.Channel1.ValidOnsets == 0, "> 2 sec"),
            new Cell<WorkRestSession>(s => s.Channel2.AverageOnset, 1, s => s.Channel2.ValidOnsets == 0, "> 2 sec")
            }),
          new Row<WorkRestSession>(
            "ValidOnsets",
            "emptyIcon",
            null,
            null,
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.ValidOnsets, 1),
            new Cell<WorkRestSession>(s => s.Channel2.ValidOnsets, 1)
            }),
          new Row<WorkRestSession>(
            "WorkTime",
            "workTimeIcon",
            "0.#",
            "sec",
            new[] {
            new Cell<WorkRestSession>(s => s.WorkTime.TotalSeconds, 2)
            })
          },
          true);

        // The legacy rest table shows Channel.Minimum in the slot where the work table has the
        // peak, and shows release data in place of onset data. Otherwise its row order matches the
        // work table, ending with rest time.
        restTable = new SessionTable<WorkRestSession>(
          new[] {
          new Column<WorkRestSession>("Rest"),
          new Column<WorkRestSession>("Ch1"),
          new Column<WorkRestSession>("Ch2", s => s.HasTwoChannels)
          },
          new[] {
          new Row<WorkRestSession>(
            "Average",
            "restIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestAverage, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestAverage, 1)
            }),
          new Row<WorkRestSession>(
            "AverageDeviation",
            "restDevIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestAverageDeviation, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestAverageDeviation, 1)
            }),
          new Row<WorkRestSession>(
            "AverageDeviation",
            null,
            "0.#",
            "%",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.RestAverageDeviationPercent, 1),
            new Cell<WorkRestSession>(s => s.Channel2.RestAverageDeviationPercent, 1)
            }),
          new Row<WorkRestSession>(
            "Minimum",
            "minimumIcon",
            "0.#",
            "µV",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.Minimum, 1),
            new Cell<WorkRestSession>(s => s.Channel2.Minimum, 1)
            }),
          new Row<WorkRestSession>(
            "AverageRelease",
            "releaseIcon",
            "0.#",
            "sec",
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.AverageRelease, 1, s => s.Channel1.ValidReleases == 0, "> 2 sec"),
            new Cell<WorkRestSession>(s => s.Channel2.AverageRelease, 1, s => s.Channel2.ValidReleases == 0, "> 2 sec")
            }),
          new Row<WorkRestSession>(
            "ValidReleases",
            "emptyIcon",
            null,
            null,
            new[] {
            new Cell<WorkRestSession>(s => s.Channel1.ValidReleases, 1),
            new Cell<WorkRestSession>(s => s.Channel2.ValidReleases, 1)
            }),
          new Row<WorkRestSession>(
            "RestTime",
            "restTimeIcon",
            "0.#",
            "sec",
            new[] {
            new Cell<WorkRestSession>(s => s.RestTime.TotalSeconds, 2)
            })
          },
          true);
      }
    }

    /// <summary>Creates a Table for printing</summary>
    public Table CreateDocumentTable(object context) {
      // The cast throws InvalidCastException if context is not a WorkRestSession. Callers must
      // therefore pass the session this table was built for.
      var work = workTable.CreateDocumentTable((WorkRestSession)context);
      // The same session instance feeds both tables, so the work and rest columns always describe
      // one session.
      var rest = restTable.CreateDocumentTable((WorkRestSession)context);
      // The work table is passed first, matching the "Work", "Rest" order from GetHeaders.
      return SessionTable.CreateTwoColumnTable(work, rest);
    }

    /// <summary>Creates a Grid for viewing on controls</summary>
    public Grid CreateControlTable(object context) {
      // This has the same cast requirement as the printing path. Here the on-screen Grid form of
      // each phase table is built.
      var work = workTable.CreateControlTable((WorkRestSession)context);
      var rest = restTable.CreateControlTable((WorkRestSession)context);
      // The work grid is again passed first, so the screen layout and the printed layout show the
      // phases in the same order.
      return SessionTable.CreateTwoColumnGrid(work, rest);
    }

    /// <summary>Returns the table headers</summary>
    public string[] GetHeaders() {
      // The order here must stay in step with the argument order used in CreateDocumentTable and
      // CreateControlTable.
      return new string[] { "Work", "Rest" };
    }
  }
}
