/*
 * Names the two TV platforms that a setup flow can target.
 */
namespace DsController;

public enum SetupPlatform { FireTv, AndroidTv }
