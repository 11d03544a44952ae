namespace Zenvitor.PosGourmet.Infrastructure;

using System;
using System.Collections.Generic;
using Zenvitor.PosGourmet.Core;
using Microsoft.Win32;

/// <summary>
/// Conta corrente de uma entidade comercial do ERP.
/// </summary>
/// <param name="Customer">Entidade comercial.</param>
/// <param name="PrintedAt">Hora de impressão/validação da conta corrente.</param>
/// <param name="Lines">Movimentos da conta corrente.</param>
public sealed record ErpCustomerStatement(
    ErpCustomer Customer,
    DateTime PrintedAt,
    IReadOnlyList<ErpCurrentAccountLine> Lines);
