/*
 * Tests the ERP operator authenticator and the POS permission reader against a throwaway ERP
 * database. Each class builds its database in a field and drops it in Dispose, and xUnit makes a
 * new instance per test, so one test's password changes never reach another. The operator rows are
 * chosen so that each one trips a single login rule. The permission class uses the sample company
 * plus one type-5 document, and sets three document-type ids in its constructor before any reader
 * is built.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>Operators: login against UTILIZADOR, password change, and the profile's POS permissions.</summary>
public sealed class ErpOperatorTests : IDisposable
{
    /// <summary>
    /// MARTA is an ordinary account. ANA's PASSWORD_INICIAL of -1 marks '0000' as a password that
    /// must be changed. PEDRO has no password at all. CARLOS differs only in LOGIN_TIPO 1, and
    /// BACKOFFICE differs only in UtilizaPOS 0; the tests below show that both are kept out of the
    /// POS.
    /// </summary>
    private readonly ErpDatabase _erp = new(rows: """
        INSERT INTO UTILIZADOR_PERFIL (ID, NOME) VALUES (1, 'Gerencia'), (2, 'Sala');
        INSERT INTO UTILIZADOR (ID, LOGIN_NOME, NOME, NIVEL_ID, PERFIL, LOGIN_TIPO, UtilizaPOS, PASSWORD, PASSWORD_INICIAL) VALUES
          (1, 'MARTA', 'Marta Sousa', 2, 1, 0, -1, '2222', 0),
          (2, 'ANA', 'Ana Domingos', 1, 2, 0, -1, '0000', -1),
          (3, 'PEDRO', 'Pedro Manuel', 1, 2, 0, -1, NULL, 0),
          (4, 'CARLOS', 'Carlos Neto', 1, 2, 1, -1, '3333', 0),
          (5, 'BACKOFFICE', 'Contabilidade', 3, 1, 0, 0, '5555', 0);
        """);

    /// <summary>
    /// Disposing after each test throws away the passwords that the change test rewrites.
    /// </summary>
    public void Dispose() => _erp.Dispose();

    [Fact]
    public void Operators_log_in_with_their_ERP_password_unless_inactive_new_or_on_the_initial_one()
    {
        var login = new AccessErpUserAuthenticator(_erp.Configuration);

        // The list is sorted by login name. It leaves out CARLOS and BACKOFFICE but keeps PEDRO,
        // even though PEDRO has a NULL password.
        Assert.Equal(new[] { "ANA", "MARTA", "PEDRO" }, login.ReadPosUsers().Select(x => x.LoginName));
        // The login name is matched after trimming and regardless of case, so " marta " finds
        // MARTA.
        var session = login.Authenticate(" marta ", "2222");
        // Level comes from NIVEL_ID 2 and ProfileName from UTILIZADOR_PERFIL row 1. The sub-unit
        // and cash register type are not part of the seeded user row.
        Assert.Equal((1, 2, 1, "Gerencia", 1, 0), (session.Id, session.Level, session.ProfileId, session.ProfileName, session.SubUnitId, session.CashRegisterTypeId));
        Assert.Equal(PosWorkstationIdentity.CurrentOperationalWorkstation, session.Workstation);

        // A wrong password and an unknown login produce the same reason and the same message, so
        // the refusal does not reveal whether the login exists.
        foreach (var (name, credential) in new[] { ("MARTA", "2223"), ("NINGUEM", "2222") })
        {
            var denied = Assert.Throws<OperatorLoginDeniedException>(() => login.Authenticate(name, credential));
            Assert.Equal((OperatorLoginDenial.InvalidCredential, "Utilizador ou palavra-passe incorrectos."), (denied.Reason, denied.Message));
        }
        // CARLOS is refused even with his own password. BACKOFFICE is refused as NoAccess rather
        // than InvalidCredential even though 3333 is not its password, so the access check wins
        // over the credential check.
        foreach (var name in new[] { "CARLOS", "BACKOFFICE" })
        {
            var denied = Assert.Throws<OperatorLoginDeniedException>(() => login.Authenticate(name, "3333"));
            Assert.Equal((OperatorLoginDenial.NoAccess, "O utilizador não está activo ou não tem acesso ao POS."), (denied.Reason, denied.Message));
        }
        // A NULL password with an empty entry asks for a new password instead of logging the user
        // in.
        Assert.Equal(ErpInitialPasswordReason.EmptyPassword, Assert.Throws<ErpPasswordChangeRequiredException>(() => login.Authenticate("PEDRO", "")).Reason);
        Assert.Equal(ErpInitialPasswordReason.OriginalPassword, Assert.Throws<ErpPasswordChangeRequiredException>(() => login.Authenticate("ANA", "0000")).Reason);
        // A wrong password on ANA's account is still a plain InvalidCredential. The
        // initial-password reason only appears once the credential matches.
        Assert.Equal(OperatorLoginDenial.InvalidCredential, Assert.Throws<OperatorLoginDeniedException>(() => login.Authenticate("ANA", "1111")).Reason);
        // DetectInitialPasswordRequirement gives the same reason without throwing. It returns null
        // both for a wrong password and for an ordinary account.
        Assert.Equal(ErpInitialPasswordReason.OriginalPassword, login.DetectInitialPasswordRequirement("ANA", "0000"));
        Assert.Null(login.DetectInitialPasswordRequirement("ANA", "9999"));
        Assert.Null(login.DetectInitialPasswordRequirement("MARTA", "2222"));
    }

    [Fact]
    public void A_password_change_needs_the_current_one_or_none_and_replaces_the_initial_password()
    {
        var login = new AccessErpUserAuthenticator(_erp.Configuration);

        // ThrowsAny also accepts subclasses of InvalidOperationException, so each refusal is
        // identified by its message alone.
        void Refused(string message, string name, string current, string next, ErpInitialPasswordReason? reason)
            => Assert.Equal(message, Assert.ThrowsAny<InvalidOperationException>(() => login.ChangePassword(name, current, next, reason)).Message);
        // Each case changes one input from a valid change: whitespace-only as the new password,
        // three characters where at least four are needed, a wrong current password, and the
        // current password reused.
        Refused("Introduza a nova palavra-passe.", "ANA", "0000", "   ", ErpInitialPasswordReason.OriginalPassword);
        Refused("A nova palavra-passe deve ter pelo menos 4 caracteres.", "ANA", "0000", "123", ErpInitialPasswordReason.OriginalPassword);
        Refused("A palavra-passe actual está incorrecta.", "ANA", "0001", "4321", ErpInitialPasswordReason.OriginalPassword);
        Refused("A nova palavra-passe deve ser diferente da actual.", "ANA", "0000", "0000", ErpInitialPasswordReason.OriginalPassword);
        // MARTA already has a password, so claiming EmptyPassword with an empty current password
        // does not let her skip it.
        Refused("A conta já tem palavra-passe. Introduza a palavra-passe actual para a alterar.", "MARTA", "", "4321", ErpInitialPasswordReason.EmptyPassword);
        // The POS access rule from login also blocks password changes, with the same message.
        Refused("O utilizador não está activo ou não tem acesso ao POS.", "CARLOS", "3333", "4321", null);

        // PEDRO's change works with an empty current password because his stored one is NULL.
        login.ChangePassword("ANA", "0000", "4321", ErpInitialPasswordReason.OriginalPassword);
        login.ChangePassword("PEDRO", "", "7777", ErpInitialPasswordReason.EmptyPassword);

        // Both new passwords now log in without ErpPasswordChangeRequiredException, so ANA's
        // account is no longer flagged for an initial password.
        Assert.Equal(2, login.Authenticate("ANA", "4321").Id);
        Assert.Equal(3, login.Authenticate("PEDRO", "7777").Id);
    }
}

/// <summary>POS permissions: the profile's Navegador_Permissoes keys, as the sample company's ERP user entered them.</summary>
public sealed class ErpPermissionTests : IDisposable
{
    /// <summary>
    /// Document 70 has type 5, which the refusal messages below name as FR.
    /// </summary>
    private readonly ErpDatabase _erp = new(sampleCompany: true, rows: "INSERT INTO FACTURAS (ID, TIPO_ID, NUMERO) VALUES (70, 5, 1);");

    /// <summary>
    /// Runs before each test's reader exists. These ids become the credit-note, cash-refund and
    /// receipt codes NC, DV and RC.
    /// </summary>
    public ErpPermissionTests()
    {
        _erp.Configuration.CreditNoteDocumentTypeId = -11;
        _erp.Configuration.CashRefundDocumentTypeId = 55;
        _erp.Configuration.ReceiptDocumentTypeId = -5;
    }

    public void Dispose() => _erp.Dispose();

    [Fact]
    public void The_profile_keys_map_to_shift_customer_document_and_warehouse_rights()
    {
        var reader = new AccessErpPosPermissionReader(_erp.Configuration);
        // The manager and waiter sessions differ in all three values given to ErpDatabase.User.
        var manager = reader.Read(ErpDatabase.User(2, 2, 2));
        var waiter = reader.Read(ErpDatabase.User(3, 1, 3));

        Assert.Equal(("NC", "DV", "RC"), (manager.CreditNoteDocumentType, manager.SettlementCreditNoteDocumentType, manager.ReceiptDocumentType));
        Assert.True(manager.CanOpenShift && manager.CanCloseShift && manager.CanViewShiftMovements && manager.CanEditCustomer);
        Assert.True(waiter.CanOpenShift && waiter.RequiresBlindShiftClose && waiter.CanAddCustomer);
        Assert.False(waiter.CanEditCustomer);
        // A settled credit note on an FR is allowed for the manager and refused for the waiter.
        Assert.True(manager.AllowsCreditNote("FR", requiresSettlement: true));
        Assert.False(waiter.AllowsCreditNote("FR", requiresSettlement: true));
        Assert.True(manager.Allows(GourmetPosFunction.ChangeDocumentCustomer, "FR"));
        Assert.False(manager.Allows(GourmetPosFunction.CancelDocument, "FR"));
        Assert.False(waiter.Allows(GourmetPosFunction.ChangeDocumentCustomer, "FR"));
        // The document type code is compared without regard to case: "fr" matches FR.
        Assert.True(waiter.Allows(GourmetPosFunction.SplitAccount, "fr"));
        // GrantedBy joins with " + " every profile key that granted the right. Creating a credit
        // note from an FR needs both FR's devolucao key and NC's add key.
        Assert.Equal("DocTipo;FR;devolucao;% + DocTipo;NC;add;%",
            manager.MapFunctions("FR").Single(x => x.Function == GourmetPosFunction.CreateCreditNote).GrantedBy);
        // Warehouse rights are checked per warehouse id: the manager may edit warehouse 1 but not
        // warehouse 2.
        Assert.True(manager.AllowsWarehouse(1, "edit"));
        Assert.False(manager.AllowsWarehouse(2, "edit"));
        Assert.True(manager.AllowsArticle("PVP"));
        Assert.False(waiter.AllowsArticle("PVP"));
    }

    [Fact]
    public void Document_actions_and_stale_sessions_are_refused_with_the_profile_named()
    {
        var reader = new AccessErpPosPermissionReader(_erp.Configuration);

        // RequireDocumentAction looks up document 70's type and checks every action listed.
        // Returning normally means all of them are allowed.
        reader.RequireDocumentAction(70, ErpDatabase.User(1, 3, 1, "Administração"), "del");
        reader.RequireDocumentAction(70, ErpDatabase.User(3, 1, 3), "del", "print");
        // The waiter may delete but not edit, yet the message names both requested actions, joined
        // by "/".
        Assert.Equal("O perfil «Sala» não permite del/edit em documentos FR.",
            Assert.Throws<InvalidOperationException>(() => reader.RequireDocumentAction(70, ErpDatabase.User(3, 1, 3), "del", "edit")).Message);
        // A missing document is refused with its own message.
        Assert.Equal("O documento já não existe no Zenvitor ERP.",
            Assert.Throws<InvalidOperationException>(() => reader.RequireDocumentAction(71, ErpDatabase.User(3, 1, 3), "print")).Message);
        // ErpDatabase.User(3, 2, 3) differs from the waiter session only in its second value, and
        // that alone makes Read report changed permissions. A first value of 6 is refused as no
        // longer active.
        Assert.Equal("As permissões do utilizador foram alteradas. Volte a iniciar sessão.",
            Assert.Throws<InvalidOperationException>(() => reader.Read(ErpDatabase.User(3, 2, 3))).Message);
        Assert.Equal("O utilizador deixou de estar activo ou autorizado para o POS.",
            Assert.Throws<InvalidOperationException>(() => reader.Read(ErpDatabase.User(6, 1, 3))).Message);
        // Id 55, configured above as the cash-refund type, resolves to DV.
        Assert.Equal("DV", reader.ReadDocumentTypeCode(55));
    }
}
