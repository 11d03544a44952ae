/*
 * Immutable record of eight independent on/off flags, four named for printers and four for
 * monitors.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public sealed record ErpProductRouting(
    bool Printer1,
    bool Printer2,
    bool Printer3,
    bool Printer4,
    bool Monitor1,
    bool Monitor2,
    bool Monitor3,
    bool Monitor4);
