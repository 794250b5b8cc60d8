/*
 * Template file formats with fixed values, Word as zero and Html as one.
 */
namespace PersonalRechnung.Printing;

public enum VorlagenFormat
{
    Word = 0,
    Html = 1
}
