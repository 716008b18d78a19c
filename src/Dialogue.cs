// Messages and documents that the program serialises for the page and the tablets; property names are short
// because the page reads them by these names.
namespace Dialogue;

internal sealed record SessionSnapshot<T1, T2, T3, T4, T5, T6, T7>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g);
/// <summary>
/// Its second member is named s, not b, so it serialises under "s".
/// </summary>
internal sealed record PlaybackState2<T1, T2, T3, T4, T5, T6, T7>(T1 a, T2 s, T3 c, T4 d, T5 e, T6 f, T7 g);
internal sealed record SpeakerColor<T1, T2, T3>(T1 c, T2 y, T3 t);
/// <summary>
/// The members z and Z, and a and A, differ only by case; serialised with default options they stay
/// separate properties, so the page must match case exactly.
/// </summary>
internal sealed record SubtitleStyle<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(T1 p, T2 c, T3 x, T4 d, T5 z, T6 Z, T7 Y, T8 X, T9 A, T10 h, T11 n, T12 a);
internal sealed record PreviewOptions<T1, T2, T3, T4, T5, T6>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f);
internal sealed record LaunchState<T1, T2, T3, T4, T5, T6, T7>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g);
internal sealed record SentMessage<T1>(T1 a);
internal sealed record ErrorResult<T1>(T1 a);
internal sealed record NamedUrl<T1, T2>(T1 a, T2 b);
internal sealed record MonitorSettings<T1, T2, T3, T4, T5, T6, T7>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g);
internal sealed record LabeledId<T1, T2>(T1 a, T2 b);
internal sealed record TypedContent<T1, T2, T3>(T1 a, T2 b, T3 c);
internal sealed record BlockedProject<T1, T2, T3>(T1 a, T2 b, T3 c);
internal sealed record SourceKind<T1, T2>(T1 a, T2 b);
internal sealed record PathSegment<T1, T2, T3, T4, T5>(T1 a, T2 b, T3 c, T4 d, T5 e);
/// <summary>
/// Members run a through z and then A, twenty-seven in all, so "a" and "A" are distinct properties.
/// </summary>
internal sealed record PlaybackState<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25, T26, T27>(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g, T8 h, T9 i, T10 j, T11 k, T12 l, T13 m, T14 n, T15 o, T16 p, T17 q, T18 r, T19 s, T20 t, T21 u, T22 v, T23 w, T24 x, T25 y, T26 z, T27 A);
internal sealed record ApprovalRecord<T1, T2, T3>(T1 a, T2 b, T3 c);
internal sealed record OperationResult<T1, T2, T3>(T1 a, T2 b, T3 c);
internal sealed record FailableResult<T1, T2, T3>(T1 a, T2 b, T3 c);
internal sealed record TypedDocument<T1, T2>(T1 a, T2 b);
/// <summary>
/// VideoControl.IssueToken returns OkResult&lt;bool&gt;(false) when the clip has no path; its one
/// member serialises as {"a":false}.
/// </summary>
internal sealed record OkResult<T1>(T1 a);
internal sealed record TripleResult<T1, T2, T3>(T1 a, T2 b, T3 c);
/// <summary>
/// IssueToken returns Result&lt;bool, string&gt;(true, token), so the token appears under "b",
/// where the tests read it.
/// </summary>
internal sealed record Result<T1, T2>(T1 a, T2 b);
