/*
 * Three graph arrangements: by subject, parameter type or parameter.
 */
using Garrezo.ParameterViewer.Annotations;

namespace Garrezo.ParameterViewer.ViewModels {
    public enum GraphLayoutType { ArrangeBySubject, ArrangeByParameterType, ArrangeByParameter }
}
