/*
 * Enumerations for setup checks: grant readings and states, the login reading, step states and the
 * trial phase.
 */
namespace Inmost.Core;

public enum GrantReading { Unknown, NotAsked, Denied, Granted }

public enum GrantState { Unknown, NotUsed, Allowed, Blocked }

public enum LoginReading { On, Off, Unknown }

public enum SetupStepState { Ok, Missing, Unknown }

public enum TrialPhase { Unknown, Inside, Ended }
