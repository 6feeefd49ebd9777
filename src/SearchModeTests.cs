/*
 * Runs PremoveChecker.Check against scripted engine answers and passes each outcome, with a
 * message, to the caller's check callback. Most cases start from the position after 1.e4, so Black
 * is to move and it is the opponent's turn for a White player. Each case pairs a fixed legal-move
 * list per side with an engine delegate, then asserts whether a premove is allowed, how many
 * replies were checked and which move is kept. Later cases cover Matches gating, cancellation,
 * promotion suffixes for both colours and early mate depth reporting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ChessLens
{
	internal static class SearchModeTests
	{
		/// <summary>
		/// Builds a result through AnalysisResult.Parse from one info line at the given depth and a
		/// bestmove line, so each test controls the reported move and depth; the true argument fits
		/// the White-player cases, while the Black cases call Parse directly with false.
		/// </summary>
		private static AnalysisResult Answer(Position p, string move, int depth)
		{
			return AnalysisResult.Parse(p, true,
				new[] { "info depth " + depth + " score cp 30 pv " + move, "bestmove " + move },
				new[] { move }, "Fixture");
		}

		public static void Run(Action<bool, string> check)
		{
			Position opening = Position.Parse(Tracker.StartFen).Move("e2e4");
			// Ignores the real position and returns two fixed moves for the side to move, so Black
			// has two replies to check; this is why the first case expects Checked and Total of 2.
			Func<Position, List<string>> legalMoves = p => p.White
				? new List<string> { "g1f3", "f1c4" }
				: new List<string> { "e7e5", "c7c5" };
			var premove = PremoveChecker.Check(opening, true, 20, legalMoves,
				p => Answer(p, "g1f3", 20), CancellationToken.None);
			check(premove.Allowed && premove.Checked == 2 && premove.Total == 2 &&
				premove.Move == "g1f3",
				"premove offered only after every legal reply is checked");

			// A black pawn on e5 means the reply was e7e5, which gets f1c4, while c7c5 gets g1f3,
			// so the best answers differ between branches.
			var unstable = PremoveChecker.Check(opening, true, 20, legalMoves,
				p => Answer(p, p.Squares[Position.Index("e5")] == 'p' ? "f1c4" : "g1f3", 20),
				CancellationToken.None);
			check(!unstable.Allowed && unstable.Move == null,
				"different best responses withhold universal premove");

			// Depth 19 is one below the requested 20.
			var shallow = PremoveChecker.Check(opening, true, 20, legalMoves,
				p => Answer(p, "g1f3", 19), CancellationToken.None);
			check(!shallow.Allowed, "premove refuses a response below target depth");
			// Each answer carries the start-position FEN instead of the branch position it was
			// asked about.
			var wrongBase = PremoveChecker.Check(opening, true, 20, legalMoves,
				p => Answer(Position.Parse(Tracker.StartFen),
					"g1f3", 20), CancellationToken.None);
			check(!wrongBase.Allowed, "premove refuses stale response FEN");
			// White's only listed move is d2d4, so the engine's g1f3 is not legal after Black's
			// reply.
			var illegalReply = PremoveChecker.Check(opening, true, 20,
				p => p.White ? new List<string> { "d2d4" } : new List<string> { "e7e5" },
				p => Answer(p, "g1f3", 20), CancellationToken.None);
			check(!illegalReply.Allowed, "premove must be legal after the actual opponent reply");
			// Built directly with Allowed false instead of through Parse.
			var unverifiedPV = PremoveChecker.Check(opening, true, 20, legalMoves,
				p => new AnalysisResult { Allowed = false, Fen = p.Fen(), PlayerWhite = true,
					Move = "g1f3", Depth = 20 }, CancellationToken.None);
			check(!unverifiedPV.Allowed, "unverified PV cannot authorize a premove");
			// Counts engine calls to prove that none happen when it is the player's own turn.
			int called = 0;
			var offTurn = PremoveChecker.Check(
				Position.Parse(Tracker.StartFen),
				true, 20, legalMoves, p => { called++; return Answer(p, "g1f3", 20); },
				CancellationToken.None);
			check(!offTurn.Allowed && called == 0, "premove helper only runs during opponent turn");
			var terminal = PremoveChecker.Check(opening, true, 20,
				_ => new List<string>(), p => Answer(p, "g1f3", 20), CancellationToken.None);
			check(!terminal.Allowed && terminal.Total == 0,
				"terminal positions never offer a premove");
			// Each negated Matches call changes exactly one of serial, colour or depth from the
			// stored values.
			premove.GameSerial = 5;
			check(premove.Matches(opening, true, 20, 5) && !premove.Matches(opening, true, 20, 6) &&
				!premove.Matches(opening, false, 20, 5) && !premove.Matches(opening, true, 21, 5),
				"premove cache gates game generation, player, depth and FEN");
			check(!premove.Matches(opening.Move("e7e5"), true, 20, 5),
				"premove result disappears when opponent actually moves");

			bool cancelled = false;
			using (var cts = new CancellationTokenSource())
			{
				// The token is already cancelled before Check starts.
				cts.Cancel();
				try { PremoveChecker.Check(opening, true, 20, legalMoves,
					p => Answer(p, "g1f3", 20), cts.Token); }
				catch (OperationCanceledException) { cancelled = true; }
			}
			check(cancelled, "premove cancellation stops before branch work");
			cancelled = false;
			using (var cts = new CancellationTokenSource())
			{
				// The engine cancels the token during the first branch, and Check is expected to
				// throw instead of returning a partial result.
				Func<Position, AnalysisResult> engine = p => { cts.Cancel(); return Answer(p, "g1f3", 20); };
				try { PremoveChecker.Check(opening, true, 20, legalMoves, engine, cts.Token); }
				catch (OperationCanceledException) { cancelled = true; }
			}
			check(cancelled, "premove cancellation cannot publish a partially checked result");

			// White pawn on a7 with Black to move; Black's only reply is h8g8, and White's move
			// carries the promotion letter.
			var promotion = Position.Parse("7k/P7/8/8/8/8/8/7K b - - 0 1");
			foreach (char piece in "qnrb")
			{
				string move = "a7a8" + piece;
				var guarded = PremoveChecker.Check(promotion, true, 20,
					p => p.White ? new List<string> { move } : new List<string> { "h8g8" },
					p => Answer(p, move, 20), CancellationToken.None);
				check(guarded.Allowed && guarded.Move == move,
					"premove retains promotion choice " + piece);
			}
			// White is to move at the start, and both of White's replies are answered with g8f6.
			var blackPremove = PremoveChecker.Check(
				Position.Parse(Tracker.StartFen), false, 20,
				p => p.White ? new List<string> { "e2e4", "d2d4" } : new List<string> { "g8f6" },
				p => AnalysisResult.Parse(p, false,
					new[] { "info depth 20 score cp 30 pv g8f6", "bestmove g8f6" },
					new[] { "g8f6" }, "Fixture"), CancellationToken.None);
			check(blackPremove.Allowed && blackPremove.Checked == 2 && blackPremove.Move == "g8f6",
				"reply-checked premoves work for Black as well as White");
			var blackPromotion = Position.Parse("7k/8/8/8/8/8/p7/7K w - - 0 1");
			foreach (char piece in "qnrb")
			{
				string move = "a2a1" + piece;
				var guarded = PremoveChecker.Check(blackPromotion, false, 20,
					p => p.White ? new List<string> { "h1g1" } : new List<string> { move },
					p => AnalysisResult.Parse(p, false,
						new[] { "info depth 20 score cp 30 pv " + move, "bestmove " + move },
						new[] { move }, "Fixture"), CancellationToken.None);
				check(guarded.Allowed && guarded.Move == move,
					"Black premove retains promotion choice " + piece);
			}
			// Depth 3 is far below the target 20, but Mate is set, and the test expects the answer
			// to be accepted while still reporting depth 3.
			var terminalAnswer = PremoveChecker.Check(opening, true, 20, legalMoves,
				p => new AnalysisResult { Allowed = true, Fen = p.Fen(), PlayerWhite = true,
					Move = "g1f3", Depth = 3, Mate = true, Score = 1 }, CancellationToken.None);
			check(terminalAnswer.Allowed && terminalAnswer.MinDepth == 3 &&
				terminalAnswer.Text.Contains("resolved early"),
				"early mate exception reports actual depth instead of requested depth");
		}
	}
}
