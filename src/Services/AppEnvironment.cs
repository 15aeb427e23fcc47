/*
 * Names the two environments the app can run against.
 */
namespace welretec.Services;

public enum AppEnvironment
{
    Alpha,
    Production
}
