namespace Taltedex.Core.Travel;

// MARK: - Flight value types
public sealed record FlightLeg(
    string Airline,
    string FlightNumber,
    string Origin,
    string Destination,
    string DepartTime,
    string ArriveTime,
    string Duration,
    string Layover);
