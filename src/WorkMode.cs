/// <summary>
/// 练习模式 / 考试模式。Practice comes first, so every WorkMode field defaults to it.
/// </summary>
public enum WorkMode
{
    Practice,
    Exam
}
