/*
 * Declares the two user roles; because Admin comes first, ordering by role lists admins before
 * users.
 */
namespace DirectPay.Services;

internal enum UserRole { Admin, User }
