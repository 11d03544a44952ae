namespace Zenvitor.PosGourmet.Infrastructure;
