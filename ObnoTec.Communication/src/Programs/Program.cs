/*
 * Holds a fixed catalogue of stimulation and EMG programs, which the static constructor builds
 * once into a table indexed first by clinical-mode value and then by 1-based program number. Each
 * program is a name plus an ordered list of phases. Each phase comes from a private factory helper
 * that picks a PhaseType and copies its arguments into the phase's settings. GetProgram looks up a
 * program, and GetPhase builds on it to pick a 1-based phase; both return null when a program or
 * phase number falls outside the table. Several mode slots share one program array, so those modes
 * receive the same objects.
 */
namespace ObnoTec.Communication.Programs
{
    /// <summary>
    /// Instances are both the catalogue entries and the lookup results, so callers of GetProgram
    /// and GetPhase receive the table's own objects, not copies; changes made through them show up
    /// in later lookups.
    /// </summary>
    public class Program
	{
		/// <summary>
		/// The outer index is the clinical-mode value cast to int and the inner index is the
		/// program number; slots the static constructor never assigns stay null, and GetProgram
		/// treats a null slot as having no programs.
		/// </summary>
		private static Program[][] programs;

		/// <summary>
		/// Names are not unique across modes (Warm Up and Strength 1 recur with different phases),
		/// so lookups go by number rather than by name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Phases run in array order and GetPhase addresses them from 1; GetPhase reads
		/// Phases.Length, so it expects this to be non-null.
		/// </summary>
		public Phase[] Phases { get; set; }

		/// <summary>
		/// Runs once, before Program is first used, so the table is complete before GetProgram can
		/// read it.
		/// </summary>
		static Program()
		{
			// Sized so that any mode value from 0 to 255 has a slot; a slot left unassigned means
			// there are no programs for that mode.
			programs = new Program[256][];
			// Index 0 holds null so that each program's index equals its 1-based program number;
			// here programs 1 to 19 are valid, and GetProgram's range check rejects 0 and anything
			// from 20 upward.
			programs[1] = new Program[]
			{
				null,
				new Program("Pelvic floor pain", Con(20, 3, 150, 1.0, 0.0)),
				new Program("Urge incontinence 1", Syn(20, 10, 250, 1.0, 0.0, 5, 5)),
				new Program("Stress incontinence 1", Syn(20, 40, 200, 1.0, 0.0, 6, 15)),
				new Program("Stress incontinence 2", Syn(20, 30, 200, 1.0, 0.0, 5, 8)),
				new Program("Frequency / Urge 1", Syn(20, 10, 200, 1.0, 0.0, 5, 5)),
				new Program("Frequency / Urge 2", Con(15, 10, 200)),
				new Program("Frequency / Urge 3", Con(20, 10, 220)),
				new Program("Lack of sensitivity", Syn(3, 3, 250, 0.8, 0.0, 4, 4), Syn(10, 10, 250, 0.8, 0.0, 4, 4), Syn(5, 20, 250, 0.8, 0.0, 4, 4), Syn(4, 30, 200, 0.7, 0.0, 4, 6), Syn(3, 40, 200, 0.7, 0.0, 4, 6)),
				new Program("Pelvic floor work out", Syn(4, 20, 250, 0.8, 0.0, 5, 5), Syn(15, 10, 250, 0.8, 0.0, 5, 5), Syn(8, 20, 250, 0.8, 0.0, 5, 5), Syn(8, 30, 200, 0.6, 0.0, 5, 6), Syn(10, 10, 250, 0.8, 0.0, 5, 7)),
				new Program("Building up endurance", Syn(20, 20, 250, 0.8, 0.0, 5, 5)),
				new Program("Relaxing the pelvic muscle", Syn(20, 2, 220, 1.2, 1.2, 6, 10)),
				new Program("Prolapse", Emg(2.1, 5, 8, 10), Ets(4.15, 40, 220, 1.0, 0.8, 5, 6, 12, 15), Emg(1.0, 4, 8, 5), Syn(5, 30, 220, 1.0, 0.8, 5, 12)),
				new Program("Stress incontinence 3", Emg(1.05, 5, 8, 5), Syn(8, 35, 220, 0.8, 0.8, 5, 7), Emg(0.48, 4, 8, 4), Syn(5, 30, 220, 1.0, 0.8, 5, 12), Emg(0.56, 4, 10, 4)),
				new Program("Stress incontinence 4", Emg(1.05, 5, 8, 5), Syn(8, 40, 220, 0.8, 0.8, 5, 7), Emg(0.48, 4, 8, 4), Ets(0.5, 35, 220, 0.8, 0.8, 5, 5, 5, 5), Emg(0.56, 4, 10, 4)),
				new Program("Urge incontinence 2", Emg(0.48, 4, 8, 4), Syn(5, 10, 220, 0.8, 0.8, 5, 7), Emg(0.48, 4, 8, 4), Syn(4, 10, 220, 0.8, 0.8, 4, 7), Emg(1.0, 5, 10, 4)),
				new Program("Urge incontinence 3", Emg(0.48, 4, 8, 4), Syn(5, 10, 220, 0.8, 0.8, 7, 5), Emg(0.48, 4, 8, 4), Syn(4, 10, 220, 0.8, 0.8, 5, 5), Emg(1.0, 5, 10, 4)),
				new Program("Frequency", Emg(1.12, 4, 8, 6), Syn(15, 10, 240, 0.8, 0.8, 5, 7), Emg(0.48, 4, 8, 4)),
				new Program("Flaccid muscle", Syn(5, 10, 250, 0.8, 0.8, 6, 7), Ets(0.4, 20, 250, 0.8, 0.8, 5, 6, 5, 4)),
				new Program("Weak pelvic muscle", Emg(0.48, 5, 7, 4), Ets(0.44, 10, 220, 0.8, 0.8, 5, 6, 6, 4), Emg(0.56, 4, 10, 4), Ets(0.44, 20, 220, 0.7, 0.8, 4, 6, 7, 4), Syn(4, 30, 220, 0.8, 0.8, 4, 7))
			};
			// Uses the same layout as mode 1, with programs 1 to 21; most entries open with a
			// plain Con phase whose ramps are passed as zero and then use mostly Mod phases with
			// separate work and rest rates.
			programs[2] = new Program[]
			{
				null,
				new Program("Warm Up", Syn(20, 10, 220, 0.8, 0.4, 5, 6), Mod(10, 15, 2, 220, 220, 0.8, 0.4, 5, 6)),
				new Program("Active recovery", Syn(15, 10, 250, 0.8, 0.4, 5, 7), Syn(10, 8, 250, 0.8, 0.4, 5, 6), Syn(7, 5, 220, 0.8, 0.4, 5, 6), Syn(7, 2, 220, 0.8, 0.4, 5, 5)),
				new Program("Endurance", Con(5, 5, 250, 0.0, 0.0), Mod(15, 15, 5, 250, 250, 2.0, 2.0, 5, 8), Mod(20, 20, 5, 220, 220, 2.0, 2.0, 6, 8), Mod(5, 15, 2, 175, 250, 4.0, 4.0, 8, 8)),
				new Program("Resistance 1", Con(5, 5, 250, 0.0, 0.0), Mod(20, 20, 2, 240, 240, 3.0, 2.0, 5, 10), Syn(10, 10, 250, 0.8, 0.4, 5, 5)),
				new Program("Resistance 2", Con(5, 5, 250, 0.0, 0.0), Mod(20, 40, 2, 240, 240, 3.0, 2.0, 5, 10), Syn(10, 10, 250, 0.8, 0.4, 5, 5)),
				new Program("Resistance 3", Con(5, 5, 250, 0.0, 0.0), Mod(20, 50, 2, 240, 240, 3.0, 2.0, 5, 10), Syn(10, 10, 250, 0.8, 0.4, 5, 6)),
				new Program("Resistance strength 1", Con(5, 5, 250, 0.0, 0.0), Mod(20, 60, 2, 250, 250, 3.0, 2.0, 5, 10), Syn(10, 10, 240, 0.8, 0.4, 5, 7)),
				new Program("Resistance strength 2", Con(5, 5, 250, 0.0, 0.0), Mod(20, 75, 2, 250, 250, 3.0, 2.0, 5, 10), Syn(10, 10, 240, 0.8, 0.6, 5, 8)),
				new Program("Resistance strength 3", Con(5, 5, 250, 0.0, 0.0), Mod(20, 90, 2, 250, 250, 3.0, 2.0, 5, 10), Syn(10, 10, 240, 0.8, 0.6, 5, 8)),
				new Program("Strength 1", Con(5, 5, 250, 0.0, 0.0), Mod(20, 40, 2, 290, 290, 2.0, 2.0, 6, 20), Syn(10, 10, 240, 2.0, 2.0, 5, 7)),
				new Program("Strength 2", Con(5, 5, 250, 0.0, 0.0), Mod(20, 50, 5, 340, 340, 2.0, 2.0, 6, 20), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 7)),
				new Program("Strength 3", Con(5, 5, 250, 0.0, 0.0), Mod(20, 60, 5, 375, 375, 2.0, 2.0, 6, 22), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 8)),
				new Program("Max strength 1", Con(5, 5, 250, 0.0, 0.0), Mod(20, 70, 5, 390, 390, 2.0, 2.0, 6, 22), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 8)),
				new Program("Max strength 2", Con(5, 5, 250, 0.0, 0.0), Mod(20, 80, 5, 390, 390, 2.0, 2.0, 6, 22), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 8)),
				new Program("Max strength 3", Con(5, 5, 250, 0.0, 0.0), Mod(20, 90, 5, 400, 400, 2.0, 2.0, 6, 25), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 8)),
				new Program("Max strength 4", Con(5, 5, 250, 0.0, 0.0), Mod(20, 90, 5, 400, 400, 2.0, 2.0, 6, 25), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 10)),
				new Program("Explosive force 1", Con(5, 10, 250, 0.0, 0.0), Mod(20, 60, 5, 200, 400, 2.0, 2.0, 7, 15), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 10)),
				new Program("Explosive force 2", Con(5, 10, 250, 0.0, 0.0), Mod(20, 70, 5, 200, 400, 2.0, 2.0, 7, 15), Mod(10, 10, 5, 240, 240, 2.0, 2.0, 5, 10)),
				new Program("Hypertrophy", Con(5, 10, 240, 0.0, 0.0), Mod(15, 40, 5, 275, 275, 3.0, 2.0, 6, 20), Con(10, 5, 220, 0.0, 0.0)),
				new Program("Agonistic 1", Con(6, 5, 220, 0.0, 0.0), Mod(4, 30, 2, 220, 220, 1.0, 0.6, 8, 20)),
				new Program("Agonistic 2", Con(5, 5, 220, 0.0, 0.0), Mod(4, 30, 20, 250, 250, 3.0, 3.0, 8, 20), Con(5, 10, 220, 0.0, 0.0))
			};
			// Programs 1 to 9; some Con calls here pass ramps and work/rest times explicitly, e.g.
			// Facial palsy 1 gets RampUp 1.0, RampDown 0.6, WorkTime 6 and RestTime 10, where the
			// Con defaults would otherwise give zero.
			programs[3] = new Program[]
			{
				null,
				new Program("Muscle growth", Con(2, 5, 220, 0.0, 0.0), Syn(25, 10, 250, 2.0, 0.6, 8, 10), Syn(5, 10, 220, 1.0, 0.6, 5, 7)),
				new Program("Spinal column", Con(30, 70, 200, 0.0, 0.0)),
				new Program("Parectic extremities", Syn(15, 20, 250, 4.0, 1.5, 10, 30)),
				new Program("Facial palsy 1", Con(40, 8, 80, 1.0, 0.6, 6, 10)),
				new Program("Facial palsy 2", Syn(40, 20, 80, 1.0, 0.6, 6, 10)),
				new Program("Disuse atrophy", Syn(60, 10, 220, 1.0, 0.6, 6, 7)),
				new Program("Stroke 1", Syn(60, 10, 220, 2.0, 1.0, 6, 10)),
				new Program("Stroke 2", Syn(50, 10, 220, 2.0, 1.0, 6, 8), Syn(10, 40, 220, 2.0, 1.0, 6, 8)),
				new Program("Multiple sclerosis", Syn(10, 3, 220, 2.0, 1.0, 6, 8), Syn(15, 10, 220, 2.0, 1.0, 6, 10))
			};
			// Programs 1 to 7; single-phase programs such as Stretching 1 accept only phase number
			// 1 in GetPhase.
			programs[4] = new Program[]
			{
				null,
				new Program("Anaerobic preparation", Mod(2, 10, 3, 220, 220, 0.6, 0.4, 4, 10), Con(1, 50, 220, 0.0, 0.0), Con(1, 10, 220, 0.0, 0.0), Con(1, 10, 220, 0.0, 0.0)),
				new Program("Stretching 1", Syn(10, 20, 250, 3.0, 3.0, 10, 10)),
				new Program("Stretching 2", Syn(10, 20, 250, 3.0, 3.0, 14, 20)),
				new Program("Stretching 3", Syn(10, 20, 250, 3.0, 3.0, 18, 20)),
				new Program("Rest muscle balance", Syn(5, 3, 250, 0.8, 3.0, 18, 20), Mod(10, 10, 3, 250, 250, 2.0, 1.0, 6, 6), Mod(10, 15, 10, 250, 250, 2.0, 1.0, 5, 10), Mod(5, 20, 15, 250, 250, 2.0, 1.0, 5, 10), Mod(5, 40, 20, 250, 250, 2.0, 1.0, 4, 15)),
				new Program("Improve muscle aerobic metabolism", Con(40, 15, 250, 0.0, 0.0)),
				new Program("Improve muscle anaerobic metabolism", Syn(10, 10, 250, 1.4, 1.2, 5, 5), Mod(12, 40, 3, 220, 220, 2.0, 1.2, 6, 6), Syn(5, 10, 220, 1.5, 1.0, 4, 6))
			};
			// Programs 1 to 4, the shortest list; GetProgram returns null for this mode from
			// program 5 upward.
			programs[5] = new Program[]
			{
				null,
				new Program("Tired legs", Con(10, 5, 240, 0.0, 0.0), Con(15, 10, 240, 0.0, 0.0)),
				new Program("Lipolysis", Con(5, 3, 240, 0.0, 0.0), Mod(6, 30, 3, 240, 240, 2.0, 0.6, 3, 3), Mod(6, 50, 50, 120, 240, 2.0, 0.6, 5, 10), Mod(5, 30, 3, 220, 220, 2.0, 0.6, 8, 15)),
				new Program("Muscle toning", Con(4, 3, 220, 0.0, 0.0), Mod(5, 10, 3, 220, 220, 2.0, 0.8, 5, 8), Mod(5, 20, 3, 220, 220, 2.0, 0.8, 5, 8), Mod(3, 30, 5, 220, 220, 2.0, 0.8, 5, 8)),
				new Program("Muscle firming", Con(3, 5, 220, 0.0, 0.0), Mod(10, 30, 3, 220, 220, 1.0, 0.6, 6, 8), Syn(5, 10, 220, 0.8, 0.6, 5, 5))
			};
			// Slots 41 and 71 take the mode-1 array object itself rather than a copy, so lookups
			// under modes 1, 41 and 71 return the very same Program and Phase instances, and a
			// change to one is seen by all three.
			programs[41] = programs[1];
			programs[71] = programs[1];
			// Mode 2 is aliased the same way into slots 42 and 72, and below, mode 3 into slots 43
			// and 73; modes 4 and 5 have no such aliases.
			programs[42] = programs[2];
			programs[72] = programs[2];
			programs[43] = programs[3];
			programs[73] = programs[3];
			// Programs 1 to 27, the longest list; Sit-up 1 to 4, at numbers 2 to 5, pair Syn
			// phases with a short Mod phase.
			programs[101] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 300, 325, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 325, 350, 1.6, 1.6, 4, 7)),
				new Program("Sit-up 1", Syn(5, 70, 350, 3.0, 4.0, 5, 3), Mod(2, 10, 2, 275, 325, 5.0, 5.0, 1, 1), Syn(5, 70, 350, 3.0, 4.0, 5, 3)),
				new Program("Sit-up 2", Syn(7, 70, 350, 2.0, 3.0, 4, 2), Mod(1, 10, 2, 275, 325, 4.0, 4.0, 1, 1), Syn(7, 70, 350, 2.0, 3.0, 4, 2)),
				new Program("Sit-up 3", Syn(7, 70, 350, 1.0, 1.0, 3, 2), Mod(1, 10, 2, 275, 325, 4.0, 4.0, 1, 1), Syn(4, 70, 350, 1.0, 1.0, 3, 2)),
				new Program("Sit-up 4", Syn(7, 70, 350, 0.8, 0.4, 1, 2), Mod(1, 10, 2, 275, 325, 4.0, 4.0, 1, 1)),
				new Program("Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(20, 30, 5, 225, 225, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 2", Con(5, 10, 225, 0.0, 0.0), Mod(20, 50, 5, 300, 300, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 3", Con(5, 10, 225, 0.0, 0.0), Mod(20, 50, 5, 300, 300, 2.0, 2.0, 5, 25), Mod(10, 60, 5, 300, 300, 2.0, 2.0, 6, 7)),
				new Program("Explosive Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(15, 50, 2, 250, 250, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 225, 0.0, 0.0), Mod(15, 60, 2, 300, 300, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 3", Con(5, 5, 225, 0.0, 0.0), Mod(15, 80, 2, 350, 350, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Endurance", Con(5, 5, 250, 0.0, 0.0), Mod(15, 15, 5, 250, 250, 2.0, 2.0, 5, 8), Mod(20, 20, 5, 250, 250, 2.0, 2.0, 6, 8), Mod(5, 15, 5, 175, 250, 4.0, 4.0, 8, 8)),
				new Program("Anaerobic Preparation", Syn(1.3, 10, 225, 1.0, 1.0, 4, 10), Mod(0.3, 50, 2, 225, 225, 3.0, 3.0, 2, 2), Mod(0.3, 75, 2, 225, 225, 3.0, 3.0, 2, 2), Mod(0.3, 100, 2, 225, 225, 3.0, 3.0, 2, 2)),
				new Program("Anaerobic Metabolism", Syn(10, 10, 250, 1.4, 1.2, 5, 5), Mod(12, 40, 2, 225, 225, 2.0, 2.0, 2, 2), Syn(5, 10, 225, 1.5, 1.0, 5, 7)),
				new Program("Aerobic Metabolism", Mod(40, 15, 3, 250, 250, 2.0, 2.0, 2, 4)),
				new Program("Active Recovery", Con(15, 10, 250, 0.0, 0.0), Con(10, 8, 225, 0.0, 0.0), Con(7, 5, 225, 0.0, 0.0), Con(7, 2, 225, 0.0, 0.0), Con(5, 1, 250, 0.0, 0.0)),
				new Program("Hypertrophy 1", Con(5, 5, 250, 0.0, 0.0), Mod(15, 50, 5, 300, 300, 3.0, 2.0, 6, 20), Con(10, 5, 275, 0.0, 0.0)),
				new Program("Hypertrophy 2", Con(5, 10, 275, 0.0, 0.0), Mod(15, 75, 5, 350, 350, 3.0, 2.0, 6, 20), Con(10, 8, 300, 0.0, 0.0)),
				new Program("Hypertrophy 3", Con(5, 10, 275, 0.0, 0.0), Mod(15, 90, 5, 400, 400, 3.0, 2.0, 6, 20), Con(10, 10, 300, 0.0, 0.0)),
				new Program("Stretching 1", Syn(10, 30, 250, 1.5, 1.0, 10, 20)),
				new Program("Stretching 2", Syn(10, 30, 250, 1.5, 1.0, 14, 20)),
				new Program("Stretching 3", Syn(10, 30, 250, 1.5, 1.0, 18, 20)),
				new Program("Restoring Muscle Imbalances", Syn(10, 10, 250, 1.6, 1.0, 6, 6), Mod(10, 10, 2, 250, 250, 2.0, 1.5, 5, 10), Mod(10, 15, 10, 250, 250, 2.0, 1.5, 5, 10), Mod(5, 20, 15, 250, 250, 2.0, 1.5, 5, 10), Mod(5, 40, 20, 225, 225, 2.0, 2.0, 4, 15)),
				new Program("Relaxation", Con(15, 5, 250, 0.0, 0.0), Mod(15, 8, 2, 225, 225, 5.0, 5.0, 2, 2), Mod(15, 10, 3, 100, 225, 5.0, 5.0, 2, 2)),
				new Program("Massage 1", Mod(15, 6, 6, 50, 225, 2.0, 2.0, 2, 3), Mod(15, 30, 10, 200, 200, 2.0, 2.0, 2, 3)),
				new Program("Massage 2", Mod(15, 10, 10, 50, 225, 2.0, 2.0, 2, 3), Mod(15, 35, 10, 200, 200, 2.0, 2.0, 2, 3)),
				new Program("Massage 3", Mod(15, 12, 5, 50, 225, 2.0, 2.0, 2, 3), Mod(15, 40, 10, 200, 200, 2.0, 2.0, 2, 3))
			};
			// Programs 1 to 11; each TENS entry uses only Con phases or only Mod phases, two of
			// them in each case.
			programs[102] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 325, 350, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 350, 375, 1.6, 1.6, 4, 7)),
				new Program("Resistance 1", Con(5, 5, 250, 0.0, 0.0), Mod(20, 50, 2, 250, 250, 3.0, 2.0, 5, 10), Con(10, 5, 250, 0.0, 0.0)),
				new Program("Resistance 2", Con(5, 5, 250, 0.0, 0.0), Mod(20, 70, 2, 250, 250, 3.0, 2.0, 5, 10), Con(10, 5, 250, 0.0, 0.0)),
				new Program("Resistance 3", Con(5, 5, 250, 0.0, 0.0), Mod(20, 80, 2, 250, 250, 3.0, 2.0, 5, 10), Con(10, 5, 250, 0.0, 0.0)),
				new Program("Explosive Strength 1", Con(5, 5, 250, 0.0, 0.0), Mod(15, 50, 2, 250, 250, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 250, 0.0, 0.0), Mod(15, 60, 2, 300, 300, 2.0, 1.5, 5, 25), Con(15, 10, 250, 0.0, 0.0)),
				new Program("Explosive strength 3", Con(5, 5, 300, 0.0, 0.0), Mod(15, 90, 2, 350, 350, 2.0, 1.5, 5, 25), Con(15, 10, 300, 0.0, 0.0)),
				new Program("TENS HI", Con(10, 60, 225, 0.0, 0.0), Con(30, 90, 250, 0.0, 0.0)),
				new Program("TENS HI MOD", Mod(10, 80, 50, 225, 250, 2.0, 2.0, 3, 3), Mod(30, 100, 60, 225, 250, 2.0, 2.0, 3, 3)),
				new Program("TENS LO", Con(30, 3, 225, 0.0, 0.0), Con(30, 9, 250, 0.0, 0.0)),
				new Program("TENS LO MOD", Mod(10, 10, 2, 225, 250, 2.0, 2.0, 3, 3), Mod(30, 12, 3, 225, 250, 2.0, 2.0, 3, 3))
			};
			// Programs 1 to 14; the Resistance force entries open with Con calls that pass ramps
			// and work/rest times explicitly instead of using the zero defaults.
			programs[103] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 200, 225, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 225, 250, 1.6, 1.6, 4, 7)),
				new Program("Resistance force 1", Con(5, 10, 200, 2.0, 1.0, 5, 7), Mod(10, 20, 3, 225, 225, 2.0, 1.5, 5, 8), Mod(10, 30, 3, 250, 250, 2.0, 1.5, 5, 10), Syn(5, 10, 200, 2.0, 2.0, 4, 10)),
				new Program("Resistance force 2", Con(5, 10, 200, 2.0, 1.0, 5, 7), Mod(10, 30, 3, 225, 225, 2.0, 1.5, 5, 8), Mod(10, 40, 3, 250, 250, 2.0, 1.5, 5, 10), Syn(5, 10, 200, 2.0, 2.0, 4, 10)),
				new Program("Resistance force 3", Con(5, 10, 200, 2.0, 1.0, 5, 7), Mod(10, 20, 3, 225, 225, 2.0, 1.5, 5, 8), Mod(10, 30, 3, 250, 250, 2.0, 1.5, 5, 10), Syn(5, 10, 200, 2.0, 2.0, 4, 10)),
				new Program("Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(20, 50, 5, 225, 225, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 2", Con(5, 10, 225, 0.0, 0.0), Mod(20, 50, 5, 300, 300, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 3", Con(5, 10, 225, 0.0, 0.0), Mod(20, 50, 5, 300, 300, 2.0, 2.0, 5, 25), Mod(10, 60, 5, 300, 300, 2.0, 2.0, 6, 7)),
				new Program("Explosive Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(15, 50, 2, 250, 250, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 225, 0.0, 0.0), Mod(15, 60, 2, 300, 300, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 3", Con(5, 5, 225, 0.0, 0.0), Mod(15, 90, 2, 350, 350, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("TENS HI", Con(10, 60, 175, 0.0, 0.0), Con(30, 90, 200, 0.0, 0.0)),
				new Program("TENS HI MOD", Mod(10, 80, 50, 175, 200, 2.0, 2.0, 3, 3), Mod(30, 100, 60, 175, 200, 2.0, 2.0, 3, 3)),
				new Program("TENS LO", Con(30, 3, 200, 0.0, 0.0), Con(30, 9, 225, 0.0, 0.0)),
				new Program("TENS LO MOD", Mod(10, 10, 2, 200, 225, 2.0, 2.0, 3, 3), Mod(30, 12, 3, 200, 225, 2.0, 2.0, 3, 3))
			};
			// Programs 1 to 14, with the Biceps entries at numbers 2 to 4.
			programs[104] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 250, 275, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 275, 300, 1.6, 1.6, 4, 7)),
				new Program("Biceps 1", Syn(3, 35, 225, 4.0, 3.0, 2, 4), Syn(12, 40, 225, 2.0, 3.0, 3, 4), Mod(3, 12, 3, 225, 250, 3.0, 3.0, 3, 2)),
				new Program("Biceps 2", Syn(3, 40, 225, 3.0, 3.0, 3, 3), Syn(15, 50, 225, 1.6, 2.0, 4, 4), Mod(3, 12, 3, 225, 250, 3.0, 3.0, 4, 3)),
				new Program("Biceps 3", Syn(3, 50, 225, 2.0, 3.0, 3, 2), Syn(18, 60, 225, 1.6, 2.0, 4, 3), Mod(3, 12, 3, 225, 250, 3.0, 3.0, 4, 3)),
				new Program("Resistance force 1", Con(5, 5, 200, 0.0, 0.0), Syn(10, 10, 225, 1.5, 1.0, 6, 7), Syn(10, 30, 225, 1.5, 1.0, 6, 9), Syn(5, 5, 225, 1.5, 1.0, 5, 7)),
				new Program("Resistance force 2", Con(5, 5, 200, 0.0, 0.0), Syn(10, 20, 225, 1.5, 1.0, 6, 7), Syn(10, 40, 225, 1.5, 1.0, 6, 9), Syn(5, 5, 225, 1.5, 1.0, 5, 7)),
				new Program("Resistance force 3", Con(5, 5, 200, 0.0, 0.0), Syn(10, 30, 225, 1.5, 1.0, 6, 7), Syn(10, 50, 225, 1.5, 1.0, 6, 9), Syn(5, 5, 225, 1.5, 1.0, 5, 7)),
				new Program("Explosive Strength 1", Con(5, 5, 200, 0.0, 0.0), Mod(15, 50, 2, 250, 250, 2.0, 2.0, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 250, 0.0, 0.0), Mod(15, 60, 2, 275, 275, 2.0, 2.0, 5, 25), Con(15, 10, 250, 0.0, 0.0)),
				new Program("Explosive Strength 3", Con(5, 5, 250, 0.0, 0.0), Mod(15, 70, 2, 300, 300, 2.0, 2.0, 5, 25), Con(15, 10, 250, 0.0, 0.0)),
				new Program("TENS HI", Con(10, 60, 200, 0.0, 0.0), Con(30, 90, 225, 0.0, 0.0)),
				new Program("TENS HI MOD", Mod(10, 80, 50, 200, 225, 2.0, 2.0, 3, 3), Mod(30, 100, 60, 200, 225, 2.0, 2.0, 3, 3)),
				new Program("TENS LO", Con(30, 3, 225, 0.0, 0.0), Con(30, 9, 250, 0.0, 0.0)),
				new Program("TENS LO MOD", Mod(10, 10, 2, 225, 250, 2.0, 2.0, 3, 3), Mod(30, 12, 3, 225, 250, 2.0, 2.0, 3, 3))
			};
			// Programs 1 to 14; Wrist 1 to 3 are single Alt phases whose rest time is the
			// fractional 0.5, which among these helpers only Alt's double parameters accept.
			programs[105] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 200, 225, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 225, 250, 1.6, 1.6, 4, 7)),
				new Program("Wrist 1", Alt(20, 60, 200, 0.6, 0.6, 2, 0.5)),
				new Program("Wrist 2", Alt(20, 70, 200, 0.3, 0.3, 1, 0.5)),
				new Program("Wrist 3", Alt(20, 80, 225, 0.2, 0.2, 1, 0.5)),
				new Program("Resistance force 1", Con(5, 10, 200, 0.0, 0.0), Syn(10, 30, 200, 2.0, 1.0, 7, 8), Syn(5, 10, 150, 2.0, 1.0, 6, 10)),
				new Program("Resistance force 2", Con(5, 10, 200, 0.0, 0.0), Syn(10, 40, 200, 2.0, 1.0, 7, 8), Syn(5, 10, 150, 2.0, 1.0, 6, 10)),
				new Program("Resistance force 3", Con(5, 10, 200, 0.0, 0.0), Syn(10, 60, 200, 2.0, 1.0, 7, 8), Syn(5, 10, 150, 2.0, 1.0, 6, 10)),
				new Program("Explosive Strength 1", Con(5, 5, 255, 0.0, 0.0), Mod(15, 40, 2, 250, 250, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 225, 0.0, 0.0), Mod(15, 60, 2, 275, 275, 2.0, 1.5, 5, 25), Con(15, 10, 250, 0.0, 0.0)),
				new Program("Explosive Strength 3", Con(5, 5, 225, 0.0, 0.0), Mod(15, 70, 2, 275, 275, 2.0, 1.5, 5, 25), Con(15, 10, 250, 0.0, 0.0)),
				new Program("TENS HI", Con(10, 60, 175, 0.0, 0.0), Con(30, 90, 200, 0.0, 0.0)),
				new Program("TENS HI MOD", Mod(10, 80, 50, 175, 200, 2.0, 2.0, 3, 3), Mod(30, 100, 60, 175, 200, 2.0, 2.0, 3, 3)),
				new Program("TENS LO", Con(30, 3, 175, 0.0, 0.0), Con(30, 9, 200, 0.0, 0.0)),
				new Program("TENS LO MOD", Mod(10, 10, 2, 175, 200, 2.0, 2.0, 3, 3), Mod(30, 12, 3, 175, 200, 2.0, 2.0, 3, 3))
			};
			// Programs 1 to 18; Quadriceps 1 to 3, at numbers 2 to 4, put a Syn phase between two
			// Mod phases, while Quadriceps 4 at number 5 starts with two Syn phases and ends with
			// a Mod phase.
			programs[106] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 375, 400, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 400, 425, 1.6, 1.6, 4, 7)),
				new Program("Quadriceps 1", Mod(2, 12, 3, 375, 400, 2.0, 2.0, 4, 3), Syn(15, 60, 400, 1.5, 1.5, 3, 4), Mod(3, 12, 3, 375, 400, 2.0, 2.0, 4, 3)),
				new Program("Quadriceps 2", Mod(1, 12, 3, 375, 400, 2.0, 2.0, 4, 3), Syn(17, 70, 425, 1.0, 1.0, 4, 4), Mod(2, 12, 3, 375, 400, 2.0, 2.0, 4, 3)),
				new Program("Quadriceps 3", Mod(1, 12, 3, 375, 400, 2.0, 2.0, 4, 3), Syn(20, 80, 450, 0.6, 0.3, 5, 6), Mod(2, 12, 3, 375, 400, 2.0, 2.0, 4, 3)),
				new Program("Quadriceps 4", Syn(10, 90, 450, 0.3, 0.2, 3, 3), Syn(5, 90, 450, 0.3, 0.2, 4, 4), Mod(5, 90, 3, 425, 450, 0.8, 0.8, 4, 6)),
				new Program("Resistance force 1", Syn(5, 10, 225, 2.0, 1.0, 5, 7), Mod(10, 20, 2, 225, 225, 2.0, 1.0, 5, 7), Mod(10, 35, 3, 225, 225, 2.0, 1.5, 5, 8), Syn(5, 10, 200, 2.0, 1.0, 4, 8)),
				new Program("Resistance force 2", Syn(5, 10, 225, 2.0, 1.0, 5, 7), Mod(10, 35, 2, 250, 250, 2.0, 1.0, 5, 7), Mod(10, 35, 3, 225, 225, 2.0, 1.5, 5, 8), Syn(5, 10, 200, 2.0, 1.0, 4, 8)),
				new Program("Resistance force 3", Syn(5, 10, 225, 2.0, 1.0, 5, 7), Mod(10, 50, 2, 225, 225, 2.0, 1.0, 5, 7), Mod(10, 35, 3, 225, 225, 2.0, 1.5, 5, 8), Syn(5, 10, 200, 2.0, 1.0, 4, 8)),
				new Program("Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(20, 50, 5, 225, 225, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 2", Con(5, 5, 255, 0.0, 0.0), Mod(20, 60, 5, 250, 250, 2.0, 2.0, 5, 25), Mod(10, 12, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 3", Con(5, 5, 225, 0.0, 0.0), Mod(20, 70, 5, 250, 250, 2.0, 2.0, 5, 25), Mod(10, 16, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Explosive Strength 1", Con(5, 5, 255, 0.0, 0.0), Mod(15, 50, 2, 250, 250, 1.7, 1.7, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 225, 0.0, 0.0), Mod(15, 60, 2, 260, 260, 1.7, 1.7, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("Explosive Strength 3", Con(5, 5, 225, 0.0, 0.0), Mod(15, 70, 2, 270, 270, 1.7, 1.7, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("TENS HI", Con(10, 60, 300, 0.0, 0.0), Con(30, 90, 325, 0.0, 0.0)),
				new Program("TENS HI MOD", Mod(10, 80, 50, 300, 325, 2.0, 2.0, 3, 3), Mod(30, 100, 60, 300, 325, 2.0, 2.0, 3, 3)),
				new Program("TENS LO", Con(30, 3, 300, 0.0, 0.0), Con(30, 9, 325, 0.0, 0.0)),
				new Program("TENS LO MOD", Mod(10, 10, 2, 300, 325, 2.0, 2.0, 3, 3), Mod(30, 12, 3, 300, 325, 2.0, 2.0, 3, 3))
			};
			// Programs 1 to 16; Feet 1 and 2 are, like the Wrist entries, single Alt phases.
			programs[107] = new Program[]
			{
				null,
				new Program("Warm Up", Mod(3, 10, 3, 300, 325, 1.6, 1.6, 5, 7), Mod(7, 14, 2, 325, 350, 1.6, 1.6, 4, 7)),
				new Program("Feet 1", Alt(20, 50, 250, 0.6, 0.3, 2, 0.5)),
				new Program("Feet 2", Alt(20, 60, 250, 0.3, 0.2, 1, 0.5)),
				new Program("Resistance force 1", Syn(5, 5, 200, 2.0, 1.0, 5, 7), Mod(15, 20, 3, 250, 250, 1.5, 1.0, 5, 8), Syn(10, 10, 200, 2.0, 1.0, 4, 8)),
				new Program("Resistance force 2", Syn(5, 5, 250, 2.0, 1.0, 5, 7), Mod(15, 35, 3, 250, 250, 1.5, 1.0, 5, 8), Syn(10, 10, 250, 2.0, 1.0, 4, 8)),
				new Program("Resistance force 3", Syn(5, 5, 250, 2.0, 1.0, 5, 7), Mod(15, 40, 3, 300, 300, 1.5, 1.0, 5, 8), Syn(10, 10, 250, 2.0, 1.0, 4, 8)),
				new Program("Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(20, 50, 5, 225, 225, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 2", Con(5, 10, 225, 0.0, 0.0), Mod(20, 70, 5, 300, 300, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Strength 3", Con(5, 10, 225, 0.0, 0.0), Mod(20, 80, 5, 350, 350, 2.0, 2.0, 5, 25), Mod(10, 10, 5, 225, 225, 2.0, 2.0, 6, 7)),
				new Program("Explosive Strength 1", Con(5, 5, 225, 0.0, 0.0), Mod(15, 50, 2, 250, 250, 2.0, 1.5, 5, 25), Con(15, 6, 225, 0.0, 0.0)),
				new Program("Explosive Strength 2", Con(5, 5, 225, 0.0, 0.0), Mod(15, 60, 2, 275, 275, 2.0, 1.5, 5, 25), Con(15, 8, 225, 0.0, 0.0)),
				new Program("Explosive Strength 3", Con(5, 5, 225, 0.0, 0.0), Mod(15, 70, 2, 275, 275, 2.0, 1.5, 5, 25), Con(15, 10, 225, 0.0, 0.0)),
				new Program("TENS HI", Con(10, 60, 250, 0.0, 0.0), Con(30, 90, 275, 0.0, 0.0)),
				new Program("TENS HI MOD", Mod(10, 80, 50, 250, 275, 2.0, 2.0, 3, 3), Mod(30, 100, 60, 250, 275, 2.0, 2.0, 3, 3)),
				new Program("TENS LO", Con(30, 3, 250, 0.0, 0.0), Con(30, 9, 275, 0.0, 0.0)),
				new Program("TENS LO MOD", Mod(10, 10, 2, 250, 275, 2.0, 2.0, 3, 3), Mod(30, 12, 3, 250, 275, 2.0, 2.0, 3, 3))
			};
		}

		/// <summary>
		/// Builds a PhaseType.Emg phase that sets only WorkTime, RestTime and Trials, so rates,
		/// widths and ramps keep whatever the Phase constructor gives them; Emg(2.1, 5, 8, 10)
		/// yields phase time 2.1 with 10 trials, a work time of 5 and a rest time of 8.
		/// </summary>
		private static Phase Emg(double time, int workTime, int restTime, int trials)
		{
			return new Phase(PhaseType.Emg, time)
			{
				WorkTime = workTime,
				RestTime = restTime,
				Trials = trials
			};
		}

		/// <summary>
		/// This is the only helper with separate work and rest values for both rate and width, and
		/// each argument goes to its own property. Warm Up in mode 2, Mod(10, 15, 2, 220, 220, 0.8,
		/// 0.4, 5, 6), gives phase time 10, WorkRate 15, RestRate 2, both widths 220, RampUp 0.8,
		/// RampDown 0.4, WorkTime 5 and RestTime 6.
		/// </summary>
		private static Phase Mod(double time, int workRate, int restRate, int workWidth, int restWidth, double rampUp, double rampDown, int workTime, int restTime)
		{
			return new Phase(PhaseType.StimMod, time)
			{
				WorkRate = workRate,
				RestRate = restRate,
				WorkWidth = workWidth,
				RestWidth = restWidth,
				RampUp = rampUp,
				RampDown = rampDown,
				WorkTime = workTime,
				RestTime = restTime
			};
		}

		/// <summary>
		/// Copies the single rate and width into both the work and rest properties, so a StimSyn
		/// phase has equal work and rest settings; Syn(20, 10, 250, 1.0, 0.0, 5, 5) sets both rates
		/// to 10 and both widths to 250.
		/// </summary>
		private static Phase Syn(double time, int rate, int width, double rampUp, double rampDown, int workTime, int restTime)
		{
			return new Phase(PhaseType.StimSyn, time)
			{
				WorkRate = rate,
				RestRate = rate,
				WorkWidth = width,
				RestWidth = width,
				RampUp = rampUp,
				RampDown = rampDown,
				WorkTime = workTime,
				RestTime = restTime
			};
		}

		/// <summary>
		/// Copies rate and width the same way as Syn, but the phase is typed StimCon and ramps and
		/// work/rest times default to zero; Con(15, 10, 200) therefore gives rates of 10, widths of
		/// 200, both ramps 0 and both work and rest times 0.
		/// </summary>
		private static Phase Con(double time, int rate, int width, double rampUp = 0.0, double rampDown = 0.0, int workTime = 0, int restTime = 0)
		{
			return new Phase(PhaseType.StimCon, time)
			{
				WorkRate = rate,
				RestRate = rate,
				WorkWidth = width,
				RestWidth = width,
				RampUp = rampUp,
				RampDown = rampDown,
				WorkTime = workTime,
				RestTime = restTime
			};
		}

		/// <summary>
		/// Copies rate and width the same way as Syn, but the phase is typed StimAlt; this is the
		/// only helper whose work and rest times are doubles, which values such as Wrist 1's rest
		/// time of 0.5 need.
		/// </summary>
		private static Phase Alt(double time, int rate, int width, double rampUp, double rampDown, double workTime, double restTime)
		{
			return new Phase(PhaseType.StimAlt, time)
			{
				WorkRate = rate,
				RestRate = rate,
				WorkWidth = width,
				RestWidth = width,
				RampUp = rampUp,
				RampDown = rampDown,
				WorkTime = workTime,
				RestTime = restTime
			};
		}

		/// <summary>
		/// Typed Ets, with the same rate and width copying as Syn plus StimTime and Trials; the
		/// trailing arguments are work time, stim time, rest time and trials, so Prolapse's
		/// Ets(4.15, 40, 220, 1.0, 0.8, 5, 6, 12, 15) sets WorkTime 5, StimTime 6, RestTime 12 and
		/// Trials 15.
		/// </summary>
		private static Phase Ets(double time, int rate, int width, double rampUp, double rampDown, int workTime, int stimTime, int restTime, int trials)
		{
			return new Phase(PhaseType.Ets, time)
			{
				WorkRate = rate,
				RestRate = rate,
				WorkWidth = width,
				RestWidth = width,
				RampUp = rampUp,
				RampDown = rampDown,
				WorkTime = workTime,
				StimTime = stimTime,
				RestTime = restTime,
				Trials = trials
			};
		}

		/// <summary>
		/// Returns the table's own Program for a mode and a 1-based program number, or null when
		/// the mode slot is empty or the number is out of range.
		/// </summary>
		public static Program GetProgram(ClinicalMode clinicalMode, int programNumber)
		{
			// Casting the mode to int is what indexes the 256-slot table; a value outside 0 to 255
			// throws IndexOutOfRangeException here before any null check runs.
			Program[] array = programs[(int)clinicalMode];
			// The lower bound rejects 0 and negative numbers, so the leading null entry is never
			// returned; for mode 1, numbers 1 to 19 pass and 20 fails because that array's length
			// is 20.
			if (array != null && programNumber > 0 && programNumber < array.Length)
			{
				return array[programNumber];
			}
			// Also reached for modes 6 to 40 and any other slot that was never assigned.
			return null;
		}

		/// <summary>
		/// Looks up the program with GetProgram and then picks a 1-based phase within it; a mode
		/// whose value is 1, with program 12 (Prolapse) and phase 2, returns that program's Ets
		/// phase.
		/// </summary>
		public static Phase GetPhase(ClinicalMode clinicalMode, int programNumber, int phaseNumber)
		{
			Program program = GetProgram(clinicalMode, programNumber);
			// A null from GetProgram short-circuits the check before Phases is read; phase numbers
			// run from 1 to Phases.Length inclusive, so Prolapse accepts 1 to 4.
			if (program != null && phaseNumber > 0 && phaseNumber <= program.Phases.Length)
			{
				// Subtracting 1 maps the 1-based phase number onto the 0-based array.
				return program.Phases[phaseNumber - 1];
			}
			return null;
		}

		/// <summary>
		/// Stores the phases array as given; at the params call sites in this table each program
		/// gets its own new array, in argument order. If no phases are passed, Phases is empty and
		/// GetPhase returns null for every phase number.
		/// </summary>
		public Program(string name, params Phase[] phases)
        {
            Name = name;
            Phases = phases;
        }
    }
}
