/*
 * Carries a training move's verdict and, when a different move was played, builds a localized
 * message about that move from its quality and whether it was accepted.
 */
using System;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Training
{
	public sealed record TrainingFeedback(
		bool Correct,
		string? ExpectedSan = null,
		string? Comment = null,
		bool RequiresReplay = false,
		TrainingAlternative? Alternative = null
	);

	public sealed record TrainingAlternative(
		string PlayedSan,
		string StudySan,
		string Quality,
		bool Accepted
	)
	{
		public string Message
		{
			get
			{
				if (Accepted)
				{
					// An accepted playable move formats both moves into the message, while any
					// other accepted quality formats only the played move.
					return Quality == "playable"
						? String.Format(Loc.T("Entrainement.AlternativeJouableAcceptee"), PlayedSan, StudySan)
						: String.Format(Loc.T("Entrainement.AlternativeAcceptee"), PlayedSan);
				}

				// Any quality other than the three known strings falls back to the not-judged key.
				var cle = Quality switch
				{
					"equallyGood" => "Entrainement.AlternativeEquivalente",
					"playable" => "Entrainement.AlternativeJouable",
					"inferior" => "Entrainement.AlternativeConcede",
					_ => "Entrainement.AlternativeNonJugee",
				};

				return String.Format(Loc.T(cle), PlayedSan);
			}
		}
	}
}
