/*
 * A MediatR request changes a gamer's score within a gaming session, and a fixed set of score
 * types says how much each kind of event moves the score.
 */
using JalnoNia.Web.Domain;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class ChangeGamerScoreCommand(Gamer gamer, GamingSession gamingSession, GamerScoreType scoreType) : IRequest
{
    public Gamer Gamer { get; } = gamer;
    public GamingSession GamingSession { get; } = gamingSession;
    public GamerScoreType ScoreType { get; } = scoreType;
}

public class GamerScoreType
{
    public static readonly GamerScoreType PaidMinutesOver30 = new("PaidMinutesOver30", 5);
    public static readonly GamerScoreType PaidMinutesOver60 = new("PaidMinutesOver60", 10);
    public static readonly GamerScoreType InactiveAgentDown = new("InactiveAgentDown", -10);
    public static readonly GamerScoreType Stuck = new("Stuck", -10);
    public static readonly GamerScoreType TosViolation = new("TosViolation", targetScore: -40);

    public string Name { get; }
    public int? Points { get; }
    public int? TargetScore { get; }
    /// <summary>
    /// True just for types built with a target score; of the instances above, only TosViolation.
    /// </summary>
    public bool Mandatory => TargetScore.HasValue;

    /// <summary>
    /// A target score sets the score to an absolute value, not by a fixed amount. For TosViolation
    /// with a current score of 25, the delta is -40 - 25 = -65, and with a current score of -50 it
    /// is +10. Other types return Points, or 0 when Points is null.
    /// </summary>
    public int DeltaFrom(int currentScore) => TargetScore.HasValue
        ? TargetScore.Value - currentScore
        : Points.GetValueOrDefault();

    /// <summary>
    /// The constructor is private, so only the static instances declared above can exist.
    /// </summary>
    private GamerScoreType(string name, int? points = null, int? targetScore = null)
    {
        Name = name;
        Points = points;
        TargetScore = targetScore;
    }
}
