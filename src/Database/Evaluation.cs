namespace Telvovio.Support.Database.Evaluation
{
}
