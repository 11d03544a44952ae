namespace Zenvitor.PosGourmet.Tests.Payment;

/// <summary>
/// What the Zenvitor ERP holds after some sales it issued (the POS cannot issue them here: the licence refuses), as test
/// input on the sample company: the licence record, today's shift 1 with FR 1 (9001, paid in cash by Hotel Baía Azul at
/// table 1), FT 1 (9002, same customer on current account, unpaid) and NC 1 (9003, crediting FT 1); another customer with
/// a tax id; a loyalty-points payment method (half a point per kwanza); and the hotel module's stay of Maria da Conceição in room 101, billed to Hotel Baía Azul.
/// </summary>
internal static class PastSales
{
    /// <summary>
    /// SQL expressions evaluated on insert, so the rows are dated today in local time whatever day
    /// the tests run.
    /// </summary>
    private const string Today = "strftime('%Y-%m-%d 00:00:00.000', 'now', 'localtime')", Now = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
    /// <summary>
    /// The same value is stored on the licence row and on each document.
    /// </summary>
    private const string Hash = "H0D8ktokFpR1CXnubPWC8tXX0o4YM13gWrxU0FYOD1MChgxlK/CNVgJSql50IQVG82n7u86MEs/HlXsmUv6adR9A/JLaJBaUdQl57mz1gvLV19KOGDNd4Fq8VNBWDg9TAoYMZSvwjVYCUqpedCEFRvNp+7vOjBLPx5V7JlL+mnU=";

    /// <summary>
    /// 9001 is 1600 + 224 + 300 + 42 = 2166, paid with 2200 and 34 change. 9002 is 6500 + 910 =
    /// 7410, and 9003 (type -11, DocOrigem 9002) credits it. The numerators are set to 1 for these
    /// types. The stay is in state 2, checked in yesterday and due out in two days.
    /// </summary>
    public const string Rows = $"""
        INSERT INTO LICENCA (HASH, CLIENTE, CONTRIBUINTE, DATAINICIO, DATAFIM) VALUES ('{Hash}', 'Restaurante de Teste', '5417123450',
          strftime('%Y-01-01 00:00:00.000', 'now', 'localtime'), strftime('%Y-12-31 00:00:00.000', 'now', 'localtime'));
        INSERT INTO SUB_UNIDADES_CAIXAS (ID, SUB_UNIDADE_ID, TipoCAIXAid, UTILIZADOR_ID, DATA_ABERTURA, FECHADO) VALUES (1, 1, 1, 2, {Today}, 0);
        INSERT INTO FACTURAS (ID, TIPO_ID, NUMERO, DocOrigem, DATA, HORA, SUB_UNIDADE_ID, CAIXA_ID, MesaID, UTILIZADOR_ID, CLIENTE_ID, C_Nome, C_NIF,
          M_Telefone, TOTAL, TOTAL_PAGO, ANULADA, bloqueada, Fechado, HASH, DetalhePagPOS, UltimaUtilizacao) VALUES
          (9001, 5, 1, 0, {Today}, {Now}, 1, 1, 1, 2, 1, 'Hotel Baía Azul, Lda', '5417000011', '+244923456789', 2166, 2166, 0, -1, -1, '{Hash}', 'Entregue: 2200' || char(10) || 'Troco: 34', {Now}),
          (9002, 1, 1, 0, {Today}, {Now}, 1, 1, 2, 2, 1, 'Hotel Baía Azul, Lda', '5417000011', '+244923456789', 7410, 0, 0, -1, -1, '{Hash}', '', {Now}),
          (9003, -11, 1, 9002, {Today}, {Now}, 1, 1, 2, 2, 1, 'Hotel Baía Azul, Lda', '5417000011', '+244923456789', 7410, 0, 0, -1, -1, '{Hash}', '', {Now});
        INSERT INTO FACTURAS_ITENS (FACTURA_ID, LinhaNr, P_CODIGO, DESCRICAO, QUANT, QuantCaixa, UN, PVP, TOTAL_ITEM, IVA, IVA_Valor, IVA_ID, LinhaRemovida,
          ArtigoPaiID, CaixaID, ArmazemID) VALUES
          (9001, 1, 'BEB001', 'Coca-Cola 33cl', 2, 1, 'UN', 800, 1600, 14, 224, 1, 0, 0, 1, 1), (9001, 2, 'CAF001', 'Café Expresso', 1, 1, 'UN', 300, 300, 14, 42, 1, 0, 0, 1, 1),
          (9002, 1, 'PRA001', 'Muamba de Galinha', 1, 1, 'UN', 6500, 6500, 14, 910, 1, 0, 0, 1, 1), (9003, 1, 'PRA001', 'Muamba de Galinha', 1, 1, 'UN', 6500, 6500, 14, 910, 1, 0, 0, 1, 1);
        INSERT INTO RECIBOS (FACTURA_ID, PAGAMENTO_ID, VALOR, DATA, TIPO, CAIXAPAG_ID, UTILIZADOR_ID, ANULADO) VALUES (9001, 1, 2166, {Today}, 'R', 1, 2, 0);
        INSERT INTO CONTA_CORRENTE (CLIENTE_ID, FACTURA_ID, DESCRICAO, DEB, CRE, ANULADO) VALUES (1, 9002, 'Factura FT 1', 7410, 0, 0), (1, 9003, 'Nota de crédito NC 1', 0, 7410, 0);
        UPDATE FACTURAS_NUMERADOR SET NUMERO = 1 WHERE TIPODOC IN (5, 1, -11);
        INSERT INTO CLIENTES (ID, CODIGO, NOME, NIF, M_Telefone, SaldoActual, LimiteCred, TIPO_CLIENTE, ClienteAnulado) VALUES
          (4, 'C0004', 'Distribuidora Muxima, Lda', '5000123457', '+244222100200', 0, 0, -1, 0);
        INSERT INTO PAGAMENTOS_MODO (ID, TIPO, DESCRICAO, Rubrica, ContaCorrente, Banco, BancoID, BancoIDConta, Pagamentos, Recebimentos, PontosValor, Moeda)
          VALUES (4, 'Pontos', 'Cartão de pontos', 'DE', 0, 0, 0, 0, 0, -1, 0.5, 'AKZ');
        INSERT INTO HTReservasEstado (ID, Descricao) VALUES (1, 'Reservado'), (2, 'Check-in'), (3, 'Check-out');
        INSERT INTO HTQuartos (ID, Numero, Nome) VALUES (1, '101', 'Duplo'), (2, '102', 'Suite');
        INSERT INTO HTReservas (ID, ClienteID, ClienteNome, ModalidadeID) VALUES (1, 1, 'Hotel Baía Azul, Lda', 1);
        INSERT INTO HTReservasQuartos (ID, ReservaID, QuartoID, EstadoID, HospedeID, HospedeNome, NumAdultos, NumCriancas, NumBebes, rDataCheckIn, rDataCheckOut)
          VALUES (1, 1, 1, 2, 2, 'Maria da Conceição', 2, 0, 0, strftime('%Y-%m-%d 00:00:00.000', 'now', 'localtime', '-1 day'),
          strftime('%Y-%m-%d 00:00:00.000', 'now', 'localtime', '+2 days'));
        """;
}
