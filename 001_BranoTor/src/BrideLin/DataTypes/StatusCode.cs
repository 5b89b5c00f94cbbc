/*
 * Names HTTP status codes by their standard numbers, so casts match.
 */
namespace BranoTor.BrideLin.DataTypes
{
    public enum StatusCode
    {
        OK = 200,
        NoContent = 204,
        BadRequest = 400,
        Unauthorized = 401,
        NotFound = 404,
        InternalServerError = 500
    }
}
