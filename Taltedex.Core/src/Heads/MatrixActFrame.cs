/*
 * Bundles one sampled moment: its time, LED pose, body, scaled wobble and glint.
 */
namespace Taltedex.Core.Heads;

public readonly record struct MatrixActFrame
    (double At, MatrixActPose Pose, FaceBody Body, FaceJelly Elastic, MatrixGlintFrame Glint);
