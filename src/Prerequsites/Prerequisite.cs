/*
 * Each value names a runtime that PrerequisiteChecker can report as missing.
 */
namespace Updater.Prerequsites
{
    public enum Prerequisite
    {
        VCPlus2015Runtime,
        DotNet48
    }
}
