using Imaging;
using Xunit;

namespace SyneRen.Tests;

public class UserManagerTests
{
    [Fact]
    public void PasswordVerifiesAndWrongOneDoesNot()
    {
        // The ID is trimmed (" vet1 " becomes "vet1"), and the password check is case-sensitive.
        var user = UserManager.CreateUser(" vet1 ", "s3cret!", isAdmin: false);
        Assert.Equal("vet1", user.Id);
        Assert.True(UserManager.VerifyPassword(user, "s3cret!"));
        Assert.False(UserManager.VerifyPassword(user, "S3cret!"));

        // A changed password takes a fresh salt: the old one stops verifying.
        string oldSalt = user.Salt;
        UserManager.SetPassword(user, "other");
        Assert.NotEqual(oldSalt, user.Salt);
        Assert.False(UserManager.VerifyPassword(user, "s3cret!"));
        Assert.True(UserManager.VerifyPassword(user, "other"));
    }

    [Fact]
    public void DamagedStoredHashFailsInsteadOfThrowing()
    {
        // A salt that is not Base64 and a hash of "??" must give false, not an exception.
        var user = new User { Id = "x", Salt = "not base64!", Hash = "??" };
        Assert.False(UserManager.VerifyPassword(user, "anything"));
    }

    [Theory]
    [InlineData("dr.kim", true)]
    [InlineData("...", false)]
    [InlineData("", false)]
    [InlineData("has space", false)]
    public void UserNameRules(string id, bool valid)
        => Assert.Equal(valid, UserManager.IsValidUserName(id));

    [Fact]
    public void WithoutAStoreLoginIsOffAndTheBuiltInAdminIsThere()
    {
        Assert.False(UserManager.LoginEnabled);
        var users = UserManager.LoadUsers();
        // Looking up "ADMIN " with a trailing space must still find the built-in admin.
        var admin = UserManager.FindUser(users, "ADMIN ");
        Assert.NotNull(admin);
        Assert.True(admin!.IsAdmin);
        // With no user store, the built-in admin's password is its own name.
        Assert.True(UserManager.VerifyPassword(admin, UserManager.AdminName));
    }
}
