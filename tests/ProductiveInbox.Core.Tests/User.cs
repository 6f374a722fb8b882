/*
 * A record entity with Id, compared by value in the tests.
 */
namespace ProductiveInbox.Core.Tests;

public sealed record User(int Id);
