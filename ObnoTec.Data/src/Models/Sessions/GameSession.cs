/*
 * Record of one game played by a patient, with its score, difficulty and EMG range. The
 * constructor sets Unit to "µV". Every other field keeps its default until it is assigned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObnoTec.Models.Sessions;
using ObnoTec.Data;

namespace ObnoTec.Models.Sessions {
    public class GameSession : IPacketable {
        public long Id { get; set; }

        public long PatientId { get; set; }

        public long TherapistId { get; set; }

        public int Number { get; set; }

        public DateTime Date { get; set; }

        public TimeSpan Duration { get; set; }

        public String Game { get; set; }

        public String Device { get; set; }

        public String Score { get; set; }

        public int ScoreValue { get; set; }

        public Difficulty Difficulty { get; set; }

        public double LowEmg { get; set; }

        public double MaxEmg { get; set; }

        public String Notes { get; set; }

        public String Unit { get; set; }

        public GameSession() {
            Unit = "µV";
        }
    }
}
